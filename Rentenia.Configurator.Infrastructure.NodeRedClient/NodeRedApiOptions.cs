/*
 * Bound from the NodeRedSettings section: server address plus admin login credentials.
 */
namespace Rentenia.Configurator.Infrastructure.NodeRedClient;

public class NodeRedApiOptions
{
   public required string BaseAddress { get; set; }
   public required string UserName { get; set; }
   public required string Password { get; set; }
}
