/*
 * Sets up the host's request pipeline and services: routing, WebSocket support with a one-minute
 * keep-alive, WebSocket endpoints at configured paths, a health endpoint and shutdown log
 * messages. Each configured WebSocket path gets its own branch pipeline that runs
 * WebSocketManagerMiddleware. AddWebSocketManager registers one connection manager that is shared
 * under two service types.
 */
using HealthChecks.UI.Client;
using Rentenia.Configurator.InternalAPI.Host.WS;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.DependencyInjection;

namespace Rentenia.Configurator.InternalAPI.Host.Configuration;

internal static class WebApplicationExtensions
{
    internal static WebApplication ConfigureInfrastructure(this WebApplication app)
    {
        app.Logger.LogInformation("Rentenia configurator api starting");

        app.UseRouting();

        app.UseWebSockets(
            new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromMinutes(1)
            }
        );

        // Reads the "WebSockets:Paths" section as key-value pairs. Only the "Browser" and
        // "NodeRed" keys are used; any other keys are ignored.
        var wsPaths = app.Configuration.GetSection("WebSockets:Paths").Get<Dictionary<string, string>>();
        var browserWsPath = "";
        if (wsPaths.ContainsKey("Browser"))
        {
            browserWsPath = wsPaths["Browser"];
        }

        var nodeRedWsPath = "";
        if (wsPaths.ContainsKey("NodeRed"))
        {
            nodeRedWsPath = wsPaths["NodeRed"];
        }


        app.UseEndpoints(endpoints =>
        {
            // An empty or absent path skips that endpoint. For example, with only "Browser"
            // configured, just one socket endpoint is mapped.
            if (!string.IsNullOrEmpty(browserWsPath))
            {
                endpoints.MapWebSocketManager(browserWsPath);
            }

            if (!string.IsNullOrEmpty(nodeRedWsPath))
            {
                endpoints.MapWebSocketManager(nodeRedWsPath);
            }

            // The always-true predicate puts every registered check in the /healthz report. The
            // report is written in the HealthChecks UI JSON format.
            endpoints.MapHealthChecks(
                "/healthz",
                new HealthCheckOptions
                {
                    Predicate = _ => true,
                    ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
                }
            );
        });

        app.Lifetime.ApplicationStopping.Register(() =>
        {
            app.Logger.LogInformation("Rentenia configurator api shutting down");
        });

        app.Lifetime.ApplicationStopped.Register(() =>
        {
            app.Logger.LogInformation("Rentenia configurator api has been shut down");
        });

        return app;
    }

    internal static IEndpointConventionBuilder MapWebSocketManager(this IEndpointRouteBuilder endpoints,
        PathString path)
    {
        // Builds a separate branch pipeline, so only requests that match the mapped path reach the
        // middleware.
        var pipeline = endpoints.CreateApplicationBuilder()
            .UseMiddleware<WebSocketManagerMiddleware>()
            .Build();

        return endpoints.Map(path, pipeline);
    }

    internal static IServiceCollection AddWebSocketManager(this IServiceCollection services)
    {
        services.AddSingleton<WebSocketConnectionManager>();
        // Resolving through the concrete registration makes both service types return the same
        // singleton instance.
        services.AddSingleton<IWebSocketManager>(x => x.GetService<WebSocketConnectionManager>());

        // Registered as scoped, so each request scope gets its own handler.
        services.AddScoped<Infrastructure.WebSocket.Channels.MessageHandler>();

        return services;
    }
}
