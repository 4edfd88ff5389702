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
    private readonly ILogger<WebSocketConnectionManager> _logs;

    private ConcurrentDictionary<System.Net.WebSockets.WebSocket, ClientModel>
        _browserSockets = new();

    public WebSocketConnectionManager(
        ILogger<WebSocketConnectionManager> logger)
    {
        _logs = logger;
    }

    public Guid AddSocket(System.Net.WebSockets.WebSocket socket, string connectionType)
    {
        var clientObject = new ClientModel
        {
            ConnectionType = connectionType,
        };
        _browserSockets.TryAdd(socket, clientObject);
        return clientObject.ConnectionId;
    }

    public async Task RemoveBrowserSocketAsync(System.Net.WebSockets.WebSocket socket, CancellationToken cancellationToken,
        bool forcedByServer = true)
    {
        _browserSockets.TryRemove(socket, out _);

        if (forcedByServer)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
        else
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
    }

    public void RemoveAnyDisconnectedSockets()
    {
        foreach (var socket in _browserSockets.Keys)
        {
            if (socket.State == WebSocketState.Aborted || socket.State == WebSocketState.Closed)
                _browserSockets.TryRemove(socket, out _);
        }
    }

    public int GetSocketsCount(string connectionType)
    {
        return _browserSockets.Count(x => x.Value.ConnectionType == connectionType);
    }

    public ClientModel? GetDataObject(System.Net.WebSockets.WebSocket socket)
    {
        if (_browserSockets.ContainsKey(socket))
            return _browserSockets.First(p => p.Key == socket).Value;

        return null;
    }

    public async Task TryToSendFeedbackMessagesAsync(FeedbackMessages feedbackInfo, CancellationToken cancellationToken)
    {
        if (_browserSockets.Any(x => x.Value.ConnectionId == feedbackInfo.ClientId))
        {
            var receiverSocket = _browserSockets.Single(x => x.Value.ConnectionId == feedbackInfo.ClientId).Key;

            if (receiverSocket != null)
            {
                if (receiverSocket.State != WebSocketState.Open)
                    return;

                await receiverSocket.SendAsync(
                    new ArraySegment<byte>(feedbackInfo.MessagesToByteArray()), WebSocketMessageType.Text,
                    true, cancellationToken);

            }
        }
        else if (feedbackInfo.ClientId == Guid.Empty && _browserSockets.Any(x => x.Key.State == WebSocketState.Open))
        {
            await _browserSockets.First(x => x.Key.State == WebSocketState.Open).Key.SendAsync(
                new ArraySegment<byte>(feedbackInfo.MessagesToByteArray()), WebSocketMessageType.Text, true,
                cancellationToken);
        }
    }

    public async Task SendMessageToBrowserClients(string msgContent, CancellationToken cancellationToken)
    {
        foreach (var browser in _browserSockets.Where(x => x.Value.ConnectionType == "browser"))
            if (browser.Key.State == WebSocketState.Open)
                await browser.Key.SendAsync(Encoding.UTF8.GetBytes(msgContent), WebSocketMessageType.Text, true,
                    cancellationToken);
    }
}
