/*
 * Defines the handler contract the middleware drives: one receive overload for decoded text and
 * one for raw bytes, plus connect and disconnect hooks that do nothing unless overridden.
 */
using System.Net.WebSockets;

namespace Rentenia.Configurator.Infrastructure.WebSocket.Channels;

public abstract class MessageHandlerBase
{
    public abstract Task ReceiveAsync(System.Net.WebSockets.WebSocket socket, string message, CancellationToken cancellationToken);

    public abstract Task ReceiveAsync(System.Net.WebSockets.WebSocket socket, byte[] buffer, CancellationToken cancellationToken);

    public virtual async Task OnConnected(System.Net.WebSockets.WebSocket socket, string connectionType, CancellationToken cancellationToken)
    {
    }

    public virtual async Task OnDisconnected(System.Net.WebSockets.WebSocket socket, string connectionType, WebSocketReceiveResult message, CancellationToken cancellationToken)
    {
    }

    public async Task SendMessageAsync(System.Net.WebSockets.WebSocket socket, byte[] message,
         CancellationToken cancellationToken)
    {
        // A socket that is not open is skipped silently, and the bytes always go out as one
        // complete binary message.
        if (socket.State != WebSocketState.Open)
            return;

        await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, cancellationToken);
    }
}
