/*
 * Error type for Node-RED failures. The status-code constructor sets Message to, for example,
 * "HTTP failure: Conflict" and keeps details in Response, while the other constructors leave
 * StatusCode null.
 */
using System.Net;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient;

public class NodeRedApiException : Exception
{
    public HttpStatusCode? StatusCode { get; set; }
    public string? Response { get; set; }
    
    public NodeRedApiException(string message) : base (message) { }
    public NodeRedApiException(string message, Exception innerException) : base (message, innerException) { }
    public NodeRedApiException(HttpStatusCode statusCode, string response) : base ($"HTTP failure: {statusCode}")
    {
        this.StatusCode = statusCode;
        this.Response = response;
    }
}
