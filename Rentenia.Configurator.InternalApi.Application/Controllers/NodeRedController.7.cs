namespace Rentenia.Configurator.InternalApi.Application.Controllers;

/// <inheritdoc />
public partial class NodeRedController : INodeRedController
{
}
