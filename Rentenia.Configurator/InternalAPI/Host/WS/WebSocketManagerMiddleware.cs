/*
 * Accepts each WebSocket request and keeps the connection in a receive loop until the socket
 * leaves the Open state or the application starts stopping. The request path sets the connection
 * type: the configured browser path gives "browser", any other path "node-red". Frames are
 * collected until a message ends, then a MessageHandler from a fresh scope gets the text or the
 * close. Handler errors are logged and the loop goes on. After the loop, disconnected sockets are
 * swept from the registry.
 */
using System.Net.WebSockets;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.Infrastructure.WebSocket.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Rentenia.Configurator.InternalAPI.Host.WS;

public class WebSocketManagerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IServiceScopeFactory _scopeFactory;
    private string? _browserWsPath;
    private string? _nodeRedWsPath;
    private readonly ILogger<WebSocketManagerMiddleware> _logger;
    private readonly IHostApplicationLifetime _appLifetime;

    public WebSocketManagerMiddleware(
        RequestDelegate next,
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        ILogger<WebSocketManagerMiddleware> logger,
        IHostApplicationLifetime appLifetime)
    {
        _next = next;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _appLifetime = appLifetime;
        // Reads both paths from the WebSockets:Paths section; a missing key leaves that path null.
        var wsPaths = configuration.GetSection("WebSockets:Paths").Get<Dictionary<string, string>>();
        if (wsPaths.ContainsKey("Browser"))
        {
            _browserWsPath = wsPaths["Browser"];
        }

        if (wsPaths.ContainsKey("NodeRed"))
        {
            _nodeRedWsPath = wsPaths["NodeRed"];
        }
    }

    public async Task Invoke(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            return;
        }

        // ApplicationStopping cancels pending receives on shutdown, which ends the loop through
        // the OperationCanceledException handler.
        var token = _appLifetime.ApplicationStopping;
        var socket = await context.WebSockets.AcceptWebSocketAsync();

        using (var scope = _scopeFactory.CreateScope())
        {
            var wsMessageHandler = scope.ServiceProvider.GetRequiredService<MessageHandler>();
            var connectionType = context.Request.Path == _browserWsPath ? "browser" : "node-red";
            await wsMessageHandler.OnConnected(socket, connectionType, token);
        }

        var buffer = new List<byte>();

        while (socket.State == WebSocketState.Open)
        {
            try
            {
                // Each receive reads at most 4096 bytes, so a 10,000-byte message can arrive as
                // 4096, 4096 and 1808 bytes, all appended to buffer and decoded once EndOfMessage
                // is seen.
                var tempBuffer = new byte[1024 * 4];
                var message = await socket.ReceiveAsync(new ArraySegment<byte>(tempBuffer), token);
                buffer.AddRange(tempBuffer.Take(message.Count));
                if (message.EndOfMessage)
                {
                    // A new scope per message gives a new handler each time, so nothing kept on
                    // the handler outlasts one message.
                    using (var scope = _scopeFactory.CreateScope())
                    {
                        var wsMessageHandler = scope.ServiceProvider.GetRequiredService<MessageHandler>();
                        if (message.MessageType == WebSocketMessageType.Text)
                        {
                            // Text is passed on only on one of the two configured paths; on other
                            // paths it is read and discarded.
                            if (context.Request.Path == _browserWsPath || context.Request.Path == _nodeRedWsPath)
                            {
                                await wsMessageHandler.ReceiveAsync(
                                    socket,
                                    Encoding.UTF8.GetString(buffer.ToArray(), 0, buffer.Count),
                                    token);
                            }
                        }

                        // OnDisconnected closes the output side after the peer's close, so the
                        // socket leaves Open and the loop stops.
                        if (message.MessageType == WebSocketMessageType.Close)
                        {
                            var connectionType = context.Request.Path == _browserWsPath ? "browser" : "node-red";
                            if (context.Request.Path == _browserWsPath || context.Request.Path == _nodeRedWsPath)
                            {
                                await wsMessageHandler.OnDisconnected(socket, connectionType, message, token);
                            }
                        }
                    }

                    buffer.Clear();
                }
            }
            catch (OperationCanceledException)
            {
                buffer.Clear();
                _logger.LogWarning("Connection was closed by cancellation token");
                break;
            }
            catch (Exception e)
            {
                buffer.Clear();
                // After an error the loop keeps receiving as long as the socket is still Open.
                _logger.LogError($"Error during processing - {e.Message}, stackTrace: {e.StackTrace}", e);
            }
        }

        // A client that drops without a close frame leaves the loop on an aborted socket that
        // OnDisconnected never saw, so it is unregistered here.
        context.RequestServices.GetRequiredService<WebSocketConnectionManager>().RemoveAnyDisconnectedSockets();
    }
}
