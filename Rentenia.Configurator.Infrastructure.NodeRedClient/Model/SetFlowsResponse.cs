/*
 * Holds the revision string parsed from a successful flows POST response.
 */
namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Model;

public class SetFlowsResponse
{
    public string? Rev { get; set; }
}
