/*
 * Per-connection record; every instance gets a fresh random id when constructed.
 */
using System.Net.WebSockets;

namespace Rentenia.Configurator.Infrastructure.WebSocket.Model;
public class ClientModel
{
    public Guid ConnectionId { get; }
    public string? ConnectionType { get; set; }

    public ClientModel()
    {
        ConnectionId = Guid.NewGuid();
    }
}
