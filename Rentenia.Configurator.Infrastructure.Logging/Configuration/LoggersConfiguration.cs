/*
 * Logging settings bound from configuration: console options and health paths to filter.
 */
namespace Rentenia.Configurator.Infrastructure.Logging.Configuration;

public record LoggersConfiguration
{
    public ConsoleConfiguration Console { get; init; }
    public string[] HealthEndpointsToExclude { get; init; }
}
