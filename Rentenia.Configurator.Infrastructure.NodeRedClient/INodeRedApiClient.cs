/*
 * Contract for reading the Node-RED flow configuration as raw JSON and replacing it with new JSON.
 */
using Rentenia.Configurator.Infrastructure.NodeRedClient.Model;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient;

public interface INodeRedApiClient
{
    Task<string> GetFlows(CancellationToken cancellationToken = default);
    Task<SetFlowsResponse> SetFlows(string jsonConfig, CancellationToken cancellationToken = default);
}
