/*
 * Console sink settings: the lowest level to print and an off switch.
 */
using Serilog.Events;

namespace Rentenia.Configurator.Infrastructure.Logging.Configuration;

public record ConsoleConfiguration
{
    required public LogEventLevel MinimumLevel { get; init; }
    public bool IsDisabled { get; init; }
}
