/*
 * Thin wrapper that forwards every member to one ClientWebSocket, so code typed on
 * IWebSocketClient can be given a substitute. It owns the wrapped client: disposing the wrapper
 * disposes it.
 */
using System.Net.WebSockets;

namespace Rentenia.Configurator.Infrastructure.WebSocket;

public class WebSocketHumbleClient: IWebSocketClient, IDisposable
{
    private ClientWebSocket _client;

    public WebSocketHumbleClient(ClientWebSocket client)
    {
        // A null client is rejected at construction, so every forwarding call has a socket.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }
    public WebSocketState State => _client.State;

    /// <summary>
    /// Not part of IWebSocketClient, so sending is reachable only through this concrete type.
    /// </summary>
    public Task SendCommandAsync(ArraySegment<byte> message, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken = default)
        => _client.SendAsync(message, messageType, endOfMessage, cancellationToken);

    public Task<WebSocketReceiveResult> ReceiveMessageAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) 
        => _client.ReceiveAsync(buffer, cancellationToken);

    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
        => _client.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken = default)
        => _client.ConnectAsync(uri, cancellationToken);

    public void Dispose() => _client.Dispose();

    public Task CloseAsync(WebSocketCloseStatus webSocketCloseStatus, string? closeDescription, CancellationToken cancellationToken = default)
        => _client.CloseAsync(webSocketCloseStatus, closeDescription, cancellationToken);

}
