/*
 * Calls the Node-RED flows endpoint through an injected HttpClient, whose base address, bearer
 * token, API headers and retries come from the registered handlers. GetFlows returns the body
 * unparsed, while SetFlows posts JSON and parses the reply with the snake_case formatter. Every
 * non-success status becomes a NodeRedApiException.
 */
using System.Net;
using System.Text;
using Flurl;
using Rentenia.Configurator.Infrastructure.NodeRedClient.Model;
using Rentenia.Configurator.Infrastructure.NodeRedClient.Serialization;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient;

public class NodeRedApiClient : INodeRedApiClient
{
    private readonly HttpClient   _httpClient;

    public NodeRedApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
    
    public async Task<string> GetFlows(CancellationToken cancellationToken = default)
    {
        // Relative path resolved against the client's BaseAddress; the token handler adds its
        // API-version headers based on this path.
        var url = new Url("flows");
        
        var response = await _httpClient.GetAsync(url, cancellationToken);

        await EnsureSuccessStatusCode(response);

        // The body is passed on as raw JSON text, without deserialising it.
        return await response.Content.ReadAsStringAsync();
    }
    
    public async Task<SetFlowsResponse> SetFlows(string jsonConfig, CancellationToken cancellationToken = default)
    {
        var url = new Url("flows");
        var content = new StringContent(jsonConfig, Encoding.UTF8, "application/json");
        
        var response = await _httpClient.PostAsync(url, content, cancellationToken);

        // Unlike GetFlows, the error body is not read here. Each status maps to a fixed text
        // stored in the exception's Response; for example, 409 gives StatusCode Conflict and
        // Response "Version mismatch for node-red flows".
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new NodeRedApiException(response.StatusCode, "Invalid API version");
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new NodeRedApiException(response.StatusCode, "Not authorized");
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new NodeRedApiException(response.StatusCode, "Version mismatch for node-red flows");
            }

            throw new NodeRedApiException(response.StatusCode, "Api Error");
        }

        return await ParseResponse<SetFlowsResponse>(response, cancellationToken);
    }
    
    /// <summary>
    /// Puts the raw error body into the exception, so callers see the server's own error text.
    /// </summary>
    private async Task EnsureSuccessStatusCode(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = response.StatusCode;
            var responseAsString = await response.Content.ReadAsStringAsync();

            throw new NodeRedApiException(statusCode, responseAsString);
        }
    }
    
    private async Task<TResponse> ParseResponse<TResponse>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Any deserialisation failure, including a content type the formatter cannot read, is
            // wrapped so callers only need to catch NodeRedApiException.
            return await response.Content.ReadAsAsync<TResponse>( new []{ new NodeRedApiFormatter() }, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new NodeRedApiException("Response could not be parsed", ex);
        }
    }
}
