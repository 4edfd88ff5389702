/*
 * Narrow view of a client socket covering connect, receive and both close forms, so callers such
 * as the health check can work against a substitute instead of a real socket.
 */
using System.Net.WebSockets;

namespace Rentenia.Configurator.Infrastructure.WebSocket;

public interface IWebSocketClient
{
    WebSocketState State { get; }
    Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
    Task CloseAsync(WebSocketCloseStatus webSocketCloseStatus, string closeDescription, CancellationToken cancellationToken);
    Task CloseOutputAsync(WebSocketCloseStatus closeStatus,  string? statusDescription,  CancellationToken cancellationToken);
    Task<WebSocketReceiveResult> ReceiveMessageAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);
}
