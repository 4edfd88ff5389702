/*
 * Contract of the connection registry: each socket maps to a ClientModel with a generated id and a
 * connection type, and the members add, look up, count, prune and close entries, send feedback to
 * one client and fan text out to browsers.
 */
using System.Net.WebSockets;
using Rentenia.Configurator.Infrastructure.WebSocket.Model;
using Rentenia.Configurator.InternalApi;
using Rentenia.Configurator.InternalApi.Dto;

namespace Rentenia.Configurator.Infrastructure.WebSocket;

public interface IWebSocketManager
{
    Guid AddSocket(System.Net.WebSockets.WebSocket socket, string connectionType);
    ClientModel? GetDataObject(System.Net.WebSockets.WebSocket socket);
    int GetSocketsCount(string connectionType);
    void RemoveAnyDisconnectedSockets();
    Task RemoveSocketAsync(System.Net.WebSockets.WebSocket socket, CancellationToken cancellationToken, bool forcedByServer = true);
    Task TryToSendFeedbackMessagesAsync(FeedbackMessages feedbackInfo, CancellationToken cancellationToken);
    Task SendMessageToBrowserClients(string msgContent, CancellationToken cancellationToken);
}
