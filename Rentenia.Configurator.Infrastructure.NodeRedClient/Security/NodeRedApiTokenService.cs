/*
 * Holds one Node-RED access token for the application, fetched on demand with the configured user
 * name and password and reused until ClearAccessToken discards it. A one-slot semaphore serialises
 * GetAccessToken and ClearAccessToken. When several requests arrive without a token, only the
 * first posts to auth/token, and the rest wait and then reuse its result.
 */
using Microsoft.Extensions.Options;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Security;

internal class NodeRedApiTokenService
{
    private readonly NodeRedApiOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    
    private readonly SemaphoreSlim _mutex = new(1, 1);
    
    /// <summary>
    /// Null before the first request and again after each 401 or 403 seen by the token handler.
    /// </summary>
    private NodeRedApiToken? _token;
    
    public NodeRedApiTokenService(
        IOptions<NodeRedApiOptions> options,
        IHttpClientFactory httpClientFactory)
    {
        _options = options.Value;
        _httpClientFactory = httpClientFactory;
    }
    
    public async Task<string?> GetAccessToken()
    {
        await _mutex.WaitAsync();

        try
        {
            if (!IsValid(_token))
            {
                _token = await RequestToken();
            }

            return _token.AccessToken;
        }
        finally
        {
            _mutex.Release();
        }
    }

    private bool IsValid(NodeRedApiToken? token)
    {
        // No expiry is tracked; any cached token counts as valid until it is cleared.
        return token is not null;
    }

    public void ClearAccessToken()
    {
        _mutex.Wait();
        try
        {
            _token = null;
        }
        finally
        {
            _mutex.Release();
        }
    }
    
    private async Task<NodeRedApiToken> RequestToken()
    {
        try
        {
            // This named client has no token handler, so fetching a token cannot recurse into
            // GetAccessToken.
            using var httpClient = _httpClientFactory.CreateClient("NodeRedApiTokenClient");
            // Password-grant body, sent as JSON, with client_id node-red-admin and scope "*".
            var request = new
            {
                client_id = "node-red-admin",
                grant_type = "password",
                scope = "*",
                username = _options.UserName,
                password = _options.Password
            };

            var response = await httpClient.PostAsJsonAsync("auth/token", request);
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                var responseAsString = await response.Content.ReadAsStringAsync();
                
                throw new NodeRedApiException(statusCode, responseAsString);
            }
            
            try
            {
                return await response.Content.ReadAsAsync<NodeRedApiToken>(new[]
                    { new Serialization.NodeRedApiFormatter() });
            }
            catch (Exception ex)
            {
                throw new NodeRedApiException("Response could not be parsed", ex);
            }
        }
        catch (Exception ex)
        {
            // Every failure, including the HTTP and parsing exceptions thrown above, surfaces with
            // this message and keeps the original as the inner exception.
            throw new NodeRedApiException("Unable to retrieve access token", ex);
        }
    }
}
