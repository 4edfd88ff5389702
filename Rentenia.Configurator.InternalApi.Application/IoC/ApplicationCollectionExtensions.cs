/*
 * Registers the application layer with the dependency container: the Node-RED client built from
 * configuration, then the command-line service and the controller as transient services. The same
 * collection is returned so calls can be chained.
 */
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Rentenia.Configurator.InternalApi.Application.Services;
using Rentenia.Configurator.InternalApi.Application.Controllers;

namespace Rentenia.Configurator.InternalApi.Application.IoC;

public static class ApplicationCollectionExtensions
{
    public static IServiceCollection RegisterApplicationModules(
        this IServiceCollection services,
        IConfiguration config
    )
    {
        services.AddNodeRedClient(config);
        
        services.AddTransient<ICommandLineService, CommandLineService>();
        
        services.AddTransient<INodeRedController, NodeRedController>();

        return services;
    }
}
