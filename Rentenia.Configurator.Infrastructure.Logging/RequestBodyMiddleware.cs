/*
 * Copies the body of POST requests into the Application Insights request telemetry as a
 * RequestBody property, after the rest of the pipeline has run. It reads the request through
 * IHttpContextAccessor and relies on buffering enabled earlier so the stream can be rewound.
 * Failures while checking or reading are logged as warnings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.Infrastructure.Logging;

internal class RequestBodyMiddleware : IMiddleware
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ILogger<RequestBodyMiddleware> _logger;

    public RequestBodyMiddleware(IHttpContextAccessor contextAccessor, ILogger<RequestBodyMiddleware> logger)
    {
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // The endpoint runs first; the body is read only afterwards.
        await next.Invoke(context);

        if (CanReadBodyFromHttpContext())
        {
            await GetPostMethodBodyAsync();
        }
    }

    /// <summary>
    /// True when both a method and a body stream exist; any exception while checking is logged and
    /// treated as false.
    /// </summary>
    private bool CanReadBodyFromHttpContext()
    {
        try
        {
            return _contextAccessor?.HttpContext?.Request.Method is { } &&
                   _contextAccessor?.HttpContext?.Request?.Body is { };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Can't read body from HttpContext");
            return false;
        }
    }

    private async Task GetPostMethodBodyAsync()
    {
        try
        {
            var httpMethod = _contextAccessor.HttpContext?.Request.Method;
            var isPostMethod = httpMethod == HttpMethod.Post.ToString();

            if (isPostMethod is false)
            {
                return;
            }

            // Rewinds to the start because the endpoint may already have consumed the stream.
            _contextAccessor.HttpContext?.Request.Body.Seek(0, SeekOrigin.Begin);
            using var reader = new StreamReader(_contextAccessor.HttpContext.Request.Body);
            var body = await reader.ReadToEndAsync();

            // Without a RequestTelemetry feature the body is read but not stored.
            _contextAccessor.HttpContext?.Features
                .Get<RequestTelemetry>()?
                .Properties.Add("RequestBody", body);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Issue while getting HttpContext body content");
            Console.WriteLine(ex);
        }
    }
}
