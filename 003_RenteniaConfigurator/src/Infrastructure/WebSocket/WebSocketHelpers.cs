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

        await webSocketClient.ConnectAsync(uri, cancellationToken);
        if (webSocketClient.State == WebSocketState.Open)
            isHealthy = true;
        
        await webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
        return isHealthy;

    }
}
