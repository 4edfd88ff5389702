/*
 * Pipeline step for the flows client that attaches the cached bearer token and the Node-RED API
 * headers. When the server answers 401 or 403, it drops the cached token so the next request
 * fetches a new one. The failed response itself is returned unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Security;

internal class NodeRedApiTokenHandler : DelegatingHandler
{
    private readonly NodeRedApiTokenService _tokenService;

    public NodeRedApiTokenHandler(NodeRedApiTokenService tokenService)
    {
        _tokenService = tokenService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var accessToken = await _tokenService.GetAccessToken();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Flows calls request API version v2, and POSTs also ask for a full deployment of the
        // posted configuration.
        if (request.Method == HttpMethod.Get && IsFlowsRequest(request))
        {
            request.Headers.Add("Node-RED-API-Version", "v2");
        }
        else if (request.Method == HttpMethod.Post && IsFlowsRequest(request))
        {
            request.Headers.Add("Node-RED-API-Version", "v2");
            request.Headers.Add("Node-RED-Deployment-Type", "full");
        }
        
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized || 
            response.StatusCode == HttpStatusCode.Forbidden)
        {
            _tokenService.ClearAccessToken();
        }

        return response;
    }

    private bool IsFlowsRequest(HttpRequestMessage request)
    {
        // Matches on the path only, so a query string does not affect the check.
        return request.RequestUri.AbsolutePath.StartsWith("/flows");
    }
}
