/*
 * Reports whether a socket endpoint accepts a connection: connecting must succeed without a
 * WebSocketException and leave the client open. After a successful connect the client is closed
 * whatever its state. Other exceptions propagate to the caller.
 */
using System.Net.WebSockets;

namespace Rentenia.Configurator.Infrastructure.WebSocket;

public static class WebSocketHelpers
{
    public static async Task<bool> CheckIfWebSocketIsHealthy(
        string websocketUrl,
        IWebSocketClient webSocketClient,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri(websocketUrl);
        var isHealthy = false;

        try
        {
            await webSocketClient.ConnectAsync(uri, cancellationToken);
        }
        catch (WebSocketException)
        {
            // An endpoint that is down or refuses the connection is not healthy.
            return false;
        }

        if (webSocketClient.State == WebSocketState.Open)
            isHealthy = true;
        
        await webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
        return isHealthy;

    }
}
