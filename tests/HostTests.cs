/*
 * Drives the real host through ConfiguratorFactory, with Node-RED calls answered by its
 * FakeNodeRed. The tests cover the health endpoint, relaying from the node-red socket to a browser
 * socket, copying a POST body into request telemetry, the websocket health check and unregistering
 * a dropped browser on a real Kestrel port, and console logging set up from configuration. Tests
 * using the class fixture share one host, while those needing a loopback port build and dispose
 * their own factory.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rentenia.Configurator.Infrastructure.Logging;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.Tests.Helpers;

namespace Rentenia.Configurator.Tests;

public class HostTests : IClassFixture<ConfiguratorFactory>
{
    private readonly ConfiguratorFactory _factory;

    public HostTests(ConfiguratorFactory factory) => _factory = factory;

    [Fact]
    public async Task HealthEndpointAnswers()
    {
        var response = await _factory.CreateClient().GetAsync("/healthz");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Healthy", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task BrowserReceivesItsClientIdAndWhatNodeRedSends()
    {
        var browser = await _factory.ConnectBrowser();
        var nodeRed = await _factory.ConnectSocket("ws/nodered");

        // The browser was connected first, so it is already registered when this text arrives and
        // should receive it unchanged.
        await nodeRed.SendAsync(Encoding.UTF8.GetBytes("{\"logic_id\":\"L1\",\"projectname\":\"Käserei Süd\"}"), WebSocketMessageType.Text, true, CancellationToken.None);

        Assert.NotEqual(Guid.Empty, browser.ClientId);
        Assert.True(await browser.Received("{\"logic_id\":\"L1\",\"projectname\":\"Käserei Süd\"}"));
    }

    [Fact]
    public async Task PostBodyLandsInTheRequestTelemetry()
    {
        var telemetry = new RequestTelemetry();
        // WithWebHostBuilder builds a separate host, so the extra startup filter does not affect
        // the shared fixture.
        var client = _factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton<IStartupFilter>(new TelemetryFeature(telemetry)))).CreateClient();

        // The call's outcome is not checked; only the body recorded in telemetry is asserted.
        await client.PostAsync("/api/node-red/devices?feedbackClientId=" + Guid.Empty,
            new StringContent("{\"name\":\"Meter\"}", Encoding.UTF8, "application/json"));

        Assert.Equal("{\"name\":\"Meter\"}", telemetry.Properties["RequestBody"]);
    }

    private class TelemetryFeature(RequestTelemetry telemetry) : IStartupFilter
    {
        /// <summary>
        /// The telemetry middleware is added ahead of the rest of the pipeline, so the feature is
        /// already set when later middleware looks for it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                context.Features.Set(telemetry);
                return nextMiddleware();
            });
            next(app);
        };
    }

    [Fact]
    public async Task WebSocketHealthCheckOpensTheBrowserSocketOnALoopbackPort()
    {
        // A new factory is used because the fixture's host runs on the in-memory test server,
        // which has no real port for a ClientWebSocket.
        using var factory = new ConfiguratorFactory();
        var address = factory.StartOnLoopback();
        using var client = new WebSocketHumbleClient(new ClientWebSocket());

        Assert.True(await WebSocketHelpers.CheckIfWebSocketIsHealthy(address + "/ws/browser", client));
        // Closed afterwards shows the health check ended with a closing handshake on its client.
        Assert.Equal(WebSocketState.Closed, client.State);
    }

    [Fact]
    public async Task ABrowserThatDropsWithoutAClosingHandshakeIsUnregistered()
    {
        using var factory = new ConfiguratorFactory();
        var address = factory.StartOnLoopback();
        var manager = factory.Services.GetRequiredService<WebSocketConnectionManager>();
        using var browser = new ClientWebSocket();
        await browser.ConnectAsync(new Uri(address + "/ws/browser"), CancellationToken.None);
        // Waits for the first message so the server has registered the socket before the count is
        // checked.
        await browser.ReceiveAsync(new byte[1024], CancellationToken.None);
        Assert.Equal(1, manager.GetSocketsCount("browser"));

        // Abort drops the connection without a closing handshake, so the server sees an aborted
        // socket rather than a close message.
        browser.Abort();

        // Polls for up to five seconds (50 tries of 100 ms), since the server removes the socket
        // asynchronously.
        for (var i = 0; i < 50 && manager.GetSocketsCount("browser") > 0; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(0, manager.GetSocketsCount("browser"));
    }

    [Fact]
    public async Task HostApplicationBuilderLogsToTheConsoleWithoutRoutineHealthTraffic()
    {
        var console = new StringWriter();
        var original = Console.Out;
        // Synchronized guards the writer against logging from other threads while console output
        // is captured.
        Console.SetOut(TextWriter.Synchronized(console));
        try
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["LoggersConfiguration:Console:MinimumLevel"] = "Information",
                ["LoggersConfiguration:HealthEndpointsToExclude:0"] = "/healthz"
            });
            builder.Services.AddSerilogForHostApplicationBuilder(builder.Configuration);
            // Disposing the host before reading the output lets the logger write out its messages
            // first.
            using (var host = builder.Build())
            {
                var logger = host.Services.GetRequiredService<ILogger<HostTests>>();
                logger.LogInformation("Request {RequestPath} done", "/healthz");
                logger.LogWarning("Request {RequestPath} slow", "/healthz");
                logger.LogInformation("Request {RequestPath} done", "/api/node-red/configuration");
            }
        }
        finally
        {
            Console.SetOut(original);
        }

        var output = console.ToString();
        // The information-level /healthz line is dropped, but the warning for the same path still
        // appears, so exclusion depends on level.
        Assert.DoesNotContain("/healthz done", output);
        Assert.Contains("WRN] Request /healthz slow <s:Rentenia.Configurator.Tests.HostTests>", output);
        Assert.Contains("INF] Request /api/node-red/configuration done", output);
    }

    [Fact]
    public void HostApplicationBuilderNeedsTheLoggersConfiguration()
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Services.AddSerilogForHostApplicationBuilder(builder.Configuration);

        // Without any LoggersConfiguration section, the failure surfaces when the host is built.
        var error = Assert.ThrowsAny<Exception>(() => builder.Build());
        Assert.Contains("No loggers configuration specified", error.ToString());
    }
}
