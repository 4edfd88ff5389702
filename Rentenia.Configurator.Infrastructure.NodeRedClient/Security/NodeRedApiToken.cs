/*
 * Token reply body; the snake_case formatter fills AccessToken from access_token.
 */
namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Security;

internal class NodeRedApiToken
{
    public string? AccessToken { get; set; }
}
