/*
 * Keeps every accepted socket in a thread-safe map to its ClientModel and serves lookups and sends
 * over that map. Entries are added on connect and leave through RemoveSocketAsync or the sweep of
 * aborted and closed sockets. Lookups by id or type scan the whole map.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using Rentenia.Configurator.Infrastructure.WebSocket.Model;
using Rentenia.Configurator.InternalApi.Dto;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.Infrastructure.WebSocket;

public class WebSocketConnectionManager : IWebSocketManager
{
    private readonly ILogger<WebSocketConnectionManager> _logger;

    private ConcurrentDictionary<System.Net.WebSockets.WebSocket, ClientModel>
        _sockets = new();

    public WebSocketConnectionManager(
        ILogger<WebSocketConnectionManager> logger)
    {
        _logger = logger;
    }

    public Guid AddSocket(System.Net.WebSockets.WebSocket socket, string connectionType)
    {
        var clientObject = new ClientModel
        {
            ConnectionType = connectionType,
        };
        // If the socket is already present the old entry is kept, yet the id of the new, unstored
        // model is returned.
        _sockets.TryAdd(socket, clientObject);
        return clientObject.ConnectionId;
    }

    public async Task RemoveSocketAsync(System.Net.WebSockets.WebSocket socket, CancellationToken cancellationToken,
        bool forcedByServer = true)
    {
        // The entry is removed before closing, so it is gone from the map even when closing
        // throws.
        _sockets.TryRemove(socket, out _);

        // CloseAsync waits for the peer's close reply; CloseOutputAsync only sends the close
        // frame, which suits a peer that has already sent its own.
        if (forcedByServer)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
        else
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
    }

    public void RemoveAnyDisconnectedSockets()
    {
        // Keys returns a snapshot, so removing entries inside the loop is allowed.
        foreach (var socket in _sockets.Keys)
        {
            if (socket.State == WebSocketState.Aborted || socket.State == WebSocketState.Closed)
                _sockets.TryRemove(socket, out _);
        }
    }

    public int GetSocketsCount(string connectionType)
    {
        return _sockets.Count(x => x.Value.ConnectionType == connectionType);
    }

    public ClientModel? GetDataObject(System.Net.WebSockets.WebSocket socket)
    {
        if (_sockets.ContainsKey(socket))
            return _sockets.First(p => p.Key == socket).Value;

        return null;
    }

    public async Task TryToSendFeedbackMessagesAsync(FeedbackMessages feedbackInfo, CancellationToken cancellationToken)
    {
        // A match by id reaches only that client and only while its socket is open; otherwise the
        // messages are dropped.
        if (_sockets.Any(x => x.Value.ConnectionId == feedbackInfo.ClientId))
        {
            var receiverSocket = _sockets.Single(x => x.Value.ConnectionId == feedbackInfo.ClientId).Key;

            if (receiverSocket != null)
            {
                if (receiverSocket.State != WebSocketState.Open)
                    return;

                await receiverSocket.SendAsync(
                    new ArraySegment<byte>(feedbackInfo.MessagesToByteArray()), WebSocketMessageType.Text,
                    true, cancellationToken);

            }
        }
        else if (feedbackInfo.ClientId == Guid.Empty && _sockets.Any(x => x.Key.State == WebSocketState.Open))
        {
            // An empty ClientId matches no generated id, so the messages go to the first open
            // socket of any connection type, in the map's unordered enumeration.
            await _sockets.First(x => x.Key.State == WebSocketState.Open).Key.SendAsync(
                new ArraySegment<byte>(feedbackInfo.MessagesToByteArray()), WebSocketMessageType.Text, true,
                cancellationToken);
        }
    }

    public async Task SendMessageToBrowserClients(string msgContent, CancellationToken cancellationToken)
    {
        // Browsers are sent to one after another, each send awaited before the next.
        foreach (var browser in _sockets.Where(x => x.Value.ConnectionType == "browser"))
            if (browser.Key.State == WebSocketState.Open)
                await browser.Key.SendAsync(Encoding.UTF8.GetBytes(msgContent), WebSocketMessageType.Text, true,
                    cancellationToken);
    }
}
