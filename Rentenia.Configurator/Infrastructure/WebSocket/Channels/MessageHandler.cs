/*
 * Connects the middleware's connection events to the connection registry. On connect it registers
 * the socket, and a browser also gets its client id back; on disconnect it unregisters and closes
 * the socket. Text from a node-red connection is relayed to every browser, text from other
 * connections is only logged, and binary messages are dropped.
 */
using System.Net.WebSockets;
using System.Text;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.Infrastructure.WebSocket.Channels;

public class MessageHandler : MessageHandlerBase
{
    private readonly WebSocketConnectionManager _webSocketConnectionManager;
    private readonly ILogger<MessageHandler> _logger;
    
    public MessageHandler(WebSocketConnectionManager webSocketConnectionManager, ILogger<MessageHandler> logger, IServiceProvider serviceProvider)
    {
        _webSocketConnectionManager = webSocketConnectionManager;
        _logger = logger;
    }

    public override async Task OnConnected(System.Net.WebSockets.WebSocket socket, string connectionType, CancellationToken cancellationToken)
    {
        var socketId = _webSocketConnectionManager.AddSocket(socket, connectionType);
        if (connectionType == "browser")
        {
            // The reply is JSON of the form {"client_id":"<guid>"}; ASCII is enough because a
            // formatted Guid holds only hex digits and hyphens.
            await socket.SendAsync(
               Encoding.ASCII.GetBytes($"{{\"client_id\":\"{socketId}\"}}"),
               WebSocketMessageType.Text,
               true,
               cancellationToken);
               
            // Sweeping here clears entries of sockets that aborted or closed without passing
            // through OnDisconnected.
            _webSocketConnectionManager.RemoveAnyDisconnectedSockets();
        }    

        _logger.LogInformation($"Connected new {connectionType} client. Current connected {_webSocketConnectionManager.GetSocketsCount(connectionType)} clients");
    }

    public override async Task OnDisconnected(System.Net.WebSockets.WebSocket socket, string connectionType, WebSocketReceiveResult message, CancellationToken cancellationToken)
    {
        // False because the peer has already sent its close frame, so only the close reply goes
        // out instead of a full handshake.
        await _webSocketConnectionManager.RemoveSocketAsync(socket, cancellationToken, false);

        _logger.LogInformation($"Disconnected {connectionType} client. Message: {message.CloseStatusDescription}. Current connected {_webSocketConnectionManager.GetSocketsCount(connectionType)} clients");
    }

    public override async Task ReceiveAsync(System.Net.WebSockets.WebSocket socket, string message, CancellationToken cancellationToken)
    {
        _logger.LogInformation($"new string message: {message}");

        var clientModel = _webSocketConnectionManager.GetDataObject(socket);
        // Null when the socket is not registered, for example after it was removed.
        if (clientModel is not null && clientModel.ConnectionType == "node-red")
        {
            await _webSocketConnectionManager.SendMessageToBrowserClients(message, cancellationToken);
        }
    }

    public override Task ReceiveAsync(System.Net.WebSockets.WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
