/*
 * Stores the collaborators the controller's methods use: the constructor keeps the injected
 * Node-RED API client, logger, WebSocket manager and command-line service, and builds its own
 * Node-RED helper.
 */
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.InternalApi.Application.Services;
using Rentenia.Configurator.InternalApi.Application.Utilities;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.InternalApi.Application.Controllers
{
    /// <inheritdoc />
    public partial class NodeRedController : INodeRedController
    {
        /// <summary>
        /// Client for calls to the Node-RED API, read-only once the constructor has set it.
        /// </summary>
        private readonly INodeRedApiClient _nodeRedClient;
        private readonly ILogger<NodeRedController> _logger;
        private readonly NodeRedHelper _nodeRedHelper;
        private readonly IWebSocketManager _websocketManager;
        private readonly ICommandLineService _commandLineService;

        public NodeRedController(INodeRedApiClient nodeRedClient, ILogger<NodeRedController> logger, IWebSocketManager websocketManager, ICommandLineService commandLineService)
        {
            _nodeRedClient = nodeRedClient;
            _logger = logger;
            // The helper is not injected, so each controller instance gets a new NodeRedHelper
            // built with its parameterless constructor.
            _nodeRedHelper = new NodeRedHelper();
            _websocketManager = websocketManager;
            _commandLineService = commandLineService;
        }
    }
}
