namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Model;

public class SetFlowsResponse
{
    /// <summary>
    /// Raw response body text, not parsed JSON.
    /// </summary>
    public string? Rev { get; set; }
}
