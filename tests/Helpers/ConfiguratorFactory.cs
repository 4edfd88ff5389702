using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rentenia.Configurator.Tests.Helpers;

/// <summary>
/// The real host, with every HTTP client of the program sent to one FakeNodeRed.
/// </summary>
public class ConfiguratorFactory : WebApplicationFactory<Program>
{
    public FakeNodeRed NodeRed { get; } = new();

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
            services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlerBuilder => handlerBuilder.PrimaryHandler = NodeRed)));
    }

    /// <summary>
    /// Starts the host on Kestrel at a free loopback port and returns its ws:// address.
    /// </summary>
    public string StartOnLoopback()
    {
        UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        StartServer();
        return Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Single().Replace("http", "ws");
    }

    public async Task<WebSocket> ConnectSocket(string path)
    {
        return await Server.CreateWebSocketClient().ConnectAsync(new Uri(Server.BaseAddress, path), CancellationToken.None);
    }

    public async Task<BrowserSocket> ConnectBrowser() => await BrowserSocket.Connect(await ConnectSocket("ws/browser"));

    /// <summary>
    /// Calls one of the Node-RED endpoints with the browser's client id and returns the JSON
    /// answer.
    /// </summary>
    public async Task<JToken> Call(HttpMethod method, string path, BrowserSocket browser, object body = null)
    {
        var request = new HttpRequestMessage(method, $"/api/node-red/{path}{(path.Contains('?') ? '&' : '?')}feedbackClientId={browser.ClientId}");
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        var response = await CreateClient().SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// A browser's socket: its client id and every text it receives.
/// </summary>
public sealed class BrowserSocket
{
    private readonly WebSocket _socket;
    private readonly ConcurrentQueue<string> _received = new();

    public Guid ClientId { get; private set; }

    private BrowserSocket(WebSocket socket) => _socket = socket;

    public static async Task<BrowserSocket> Connect(WebSocket socket)
    {
        var browser = new BrowserSocket(socket);
        browser.ClientId = Guid.Parse((string)JObject.Parse(await browser.Receive())["client_id"]);
        _ = browser.ReceiveAll();
        return browser;
    }

    private async Task<string> Receive()
    {
        var buffer = new byte[1 << 16];
        var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    private async Task ReceiveAll()
    {
        while (_socket.State == WebSocketState.Open)
        {
            _received.Enqueue(await Receive());
        }
    }

    public string[] Messages => _received.ToArray();

    /// <summary>
    /// Waits up to five seconds for a received text that contains the given text.
    /// </summary>
    public async Task<bool> Received(string text)
    {
        for (var i = 0; i < 50 && !_received.Any(x => x.Contains(text)); i++)
        {
            await Task.Delay(100);
        }

        return _received.Any(x => x.Contains(text));
    }
}
