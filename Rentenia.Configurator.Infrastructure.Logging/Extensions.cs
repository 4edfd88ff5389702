/*
 * Wires Serilog into either a generic host or a service collection. Base settings are read from
 * configuration, and an async console sink and a health-check noise filter are added from the
 * LoggersConfiguration section. The request pipeline part adds request logging with a trace id,
 * turns on body buffering and runs RequestBodyMiddleware. AddSerilog(IServiceCollection) must
 * register that middleware before UseSerilog(IApplicationBuilder) runs, because the middleware is
 * resolved from the container.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Transactions;
using Rentenia.Configurator.Infrastructure.Logging.Configuration;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.Infrastructure.Logging;

public static class Extensions
{
    /// <summary>
    /// The section is read inside the callback, so a missing LoggersConfiguration section throws
    /// when the logger is built, not when this method is called.
    /// </summary>
    public static IHostBuilder UseSerilog(this IHostBuilder builder)
    {
        builder.UseSerilog(
            (context, services, configuration) =>
            {
                var loggersConfiguration = GetLoggersConfiguration(context.Configuration);
                // Entity Framework Core is held to Warning and up, while HTTP logging middleware
                // events still pass at Information even if the configured default level is higher.
                var logger = configuration
                                .ReadFrom.Configuration(context.Configuration)
                                .Enrich.WithProperty("Environment", services.GetRequiredService<IHostEnvironment>().EnvironmentName)
                                .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
                                .MinimumLevel.Override("Microsoft.AspNetCore.HttpLogging.HttpLoggingMiddleware", LogEventLevel.Information);

                // A missing Console section, or IsDisabled set to true, leaves the console sink
                // off.
                if (loggersConfiguration.Console is {IsDisabled: false})
                {
                    WriteToConsole(configuration, loggersConfiguration.Console);
                }

                // A null or empty list adds no filter.
                if (loggersConfiguration.HealthEndpointsToExclude is {} && loggersConfiguration.HealthEndpointsToExclude.Any()) 
                {
                    ExcludeHealthEndpoints(configuration, loggersConfiguration.HealthEndpointsToExclude);
                }
            });
        return builder;
    }

    /// <summary>
    /// Same setup as the host version, minus the Environment property and the HTTP logging
    /// middleware override.
    /// </summary>
    public static IServiceCollection AddSerilogForHostApplicationBuilder(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSerilog(
            (lc) =>
            {
                var loggersConfiguration = GetLoggersConfiguration(configuration);
                lc
                    .ReadFrom.Configuration(configuration)
                    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning);

                if (loggersConfiguration.Console is {IsDisabled: false})
                {
                    WriteToConsole(lc, loggersConfiguration.Console);
                }

                if (loggersConfiguration.HealthEndpointsToExclude is {} && loggersConfiguration.HealthEndpointsToExclude.Any()) 
                {
                    ExcludeHealthEndpoints(lc, loggersConfiguration.HealthEndpointsToExclude);
                }
            }
        );

        return services;
    }
    
    /// <summary>
    /// Registers what UseSerilog(IApplicationBuilder) needs: the accessor the middleware reads the
    /// request through, and the middleware itself, which UseMiddleware resolves from the container
    /// because it implements IMiddleware.
    /// </summary>
    public static IServiceCollection AddSerilog(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<RequestBodyMiddleware>();
        return services;
    }

    /// <summary>
    /// Order matters: request logging wraps everything after it, and buffering must be on before
    /// RequestBodyMiddleware so the body can be rewound after the endpoint has read it.
    /// </summary>
    public static IApplicationBuilder UseSerilog(this IApplicationBuilder app)
    {
        app.UseSerilogRequestLogging(
            options => options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
            {
                // An empty root id is logged as Unknown; with no current activity the value is
                // null.
                diagnosticContext.Set(
                    "TraceId",
                    Activity.Current?.RootId == string.Empty ? "Unknown" : Activity.Current?.RootId);
            });
        
        app.Use((context, next) =>
        {
            context.Request.EnableBuffering();
            return next();
        });
        
        app.UseMiddleware<RequestBodyMiddleware>();

        return app;
    }
    
    private static LoggerConfiguration WriteToConsole(this LoggerConfiguration loggerConfiguration, ConsoleConfiguration console)
    {
        // Async hands events to a background worker so console writes do not block the logging
        // caller; the template prints lines such as [14:03:07 INF] message <s:Namespace.Class>.
        loggerConfiguration
            .WriteTo.Async(
                wt => wt.Console(
                    console.MinimumLevel,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} <s:{SourceContext}>{NewLine}{Exception}",
                    theme: AnsiConsoleTheme.Code)); 
        
        return loggerConfiguration;
    }
    
    private static LoggerConfiguration ExcludeHealthEndpoints(this LoggerConfiguration loggerConfiguration, string[] endpoints)
    {
        return loggerConfiguration.Filter
                                        .ByExcluding(logEvent =>
                                        {
                                            // Drops only quiet, successful health traffic. With
                                            // endpoints ["/health"], an Information event whose
                                            // RequestPath is /health/ready and whose StatusCode is
                                            // 200 is dropped. The same event with StatusCode 503,
                                            // or at Warning level, is kept. Events with no
                                            // StatusCode property count as successful.
                                            return IsHealthEndpoint(logEvent, endpoints) 
                                                   && (!logEvent.Properties.ContainsKey("StatusCode") 
                                                       || logEvent.Properties["StatusCode"].ToString() == "200")
                                                   && logEvent.Level <= LogEventLevel.Information;
                                        });
    }

    private static bool IsHealthEndpoint(LogEvent e, string[] endpoints)
    {
        // Matching is a substring test on the rendered value of Path or RequestPath, so "/health"
        // also matches "/healthz" and "/api/health".
        return new[] { "Path", "RequestPath" }.Any(key => e.Properties.ContainsKey(key) && endpoints.Any(ep => e.Properties[key].ToString().Contains(ep)));
    }
    
    private static LoggersConfiguration GetLoggersConfiguration(this IConfiguration configuration)
    {
        // Get returns null when the section is absent, and that is turned into an exception so
        // startup fails.
        var result = configuration.GetSection(nameof(LoggersConfiguration)).Get<LoggersConfiguration>();
        
        if (result == null)
        {
            throw new ApplicationException("No loggers configuration specified in the appsettings. Please look at the read me for an example");
        }

        return result;
    }
}

/// <summary>
/// Strips the listed context and tracing properties from each event it enriches; a property that is
/// absent is simply skipped.
/// </summary>
internal class PropertiesEnrich : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        RemoveProperties(logEvent);
    }

    private static void RemoveProperties(LogEvent logEvent)
    {
        logEvent.RemovePropertyIfPresent("SourceContext");
        logEvent.RemovePropertyIfPresent("RequestId");
        logEvent.RemovePropertyIfPresent("ParentId");
        logEvent.RemovePropertyIfPresent("ActionId");
        logEvent.RemovePropertyIfPresent("SpanId");
        logEvent.RemovePropertyIfPresent("EventId");
    }
}
