/*
 * Builds and runs the internal API host. It registers Serilog logging, the websocket manager, the
 * application modules read from configuration and health checks. It then maps five endpoints under
 * /api/node-red, and each one passes its bound arguments straight to INodeRedController and
 * returns the result. Minimal API binding takes feedbackClientId and the plain strings from the
 * query string, DeviceInfo and BrokerSettings from the JSON body, and the controller from the
 * service container.
 */
using Rentenia.Configurator.Infrastructure.Logging;
using Rentenia.Configurator.InternalAPI.Host.Configuration;
using Rentenia.Configurator.InternalApi.Application.Controllers;
using Rentenia.Configurator.InternalApi.Application.IoC;
using Rentenia.Configurator.InternalApi.Dto;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseSerilog();
builder.Services.AddSerilog();
builder.Services.AddWebSocketManager();
builder.Services.RegisterApplicationModules(builder.Configuration);
builder.Services.AddHealthChecks();

// Build freezes the service registrations, so every registration must come before this line and
// all middleware and endpoint setup after it.
var app = builder.Build();

app.UseSerilog();
app.ConfigureInfrastructure();

// feedbackClientId is the client_id that the browser's socket received; progress goes there.
var nodeRed = app.MapGroup("/api/node-red");

nodeRed.MapGet("/configuration",
    (Guid feedbackClientId, INodeRedController controller, CancellationToken cancellationToken) =>
        controller.GetConfiguration(feedbackClientId, cancellationToken));

nodeRed.MapPost("/devices",
    (Guid feedbackClientId, DeviceInfo deviceInfo, INodeRedController controller, CancellationToken cancellationToken) =>
        controller.AddDevice(feedbackClientId, deviceInfo, cancellationToken));

nodeRed.MapPut("/devices",
    (Guid feedbackClientId, DeviceInfo deviceInfo, INodeRedController controller, CancellationToken cancellationToken) =>
        controller.EditDevice(feedbackClientId, deviceInfo, cancellationToken));

nodeRed.MapPost("/default-configuration",
    (Guid feedbackClientId, string localId, string projectName, BrokerSettings brokerSettings, INodeRedController controller, CancellationToken cancellationToken) =>
        controller.AddDefaultConfiguration(feedbackClientId, localId, projectName, brokerSettings, cancellationToken));

// Unlike the POST above, this route binds the id from a query key named logicId, not localId.
nodeRed.MapPut("/default-configuration",
    (Guid feedbackClientId, string logicId, string projectName, BrokerSettings brokerSettings, INodeRedController controller, CancellationToken cancellationToken) =>
        controller.EditDefaultConfiguration(feedbackClientId, logicId, projectName, brokerSettings, cancellationToken));

app.Run();
