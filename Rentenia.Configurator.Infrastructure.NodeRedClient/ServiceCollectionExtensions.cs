/*
 * Registers the Node-RED client: options from the NodeRedSettings section, a singleton token
 * service, and two HTTP clients with the same base address. The named token client fetches tokens,
 * while the typed INodeRedApiClient goes through the token handler. Both clients retry transient
 * failures.
 */
using Rentenia.Configurator.Infrastructure.NodeRedClient.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Polly;
using Polly.Extensions.Http;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient;

public static class ServiceCollectionExtensions
{
    public static void AddNodeRedClient(this IServiceCollection services, IConfiguration configuration)
    {
        var settingsSection = configuration.GetSection("NodeRedSettings");
        services.Configure<NodeRedApiOptions>(settingsSection);

        // Bound once here to get the base address; the token service reads the credentials through
        // IOptions instead.
        var nodeRedSettings = settingsSection.Get<NodeRedApiOptions>();

        services.AddSingleton<NodeRedApiTokenService>();
        services.AddTransient<NodeRedApiTokenHandler>();

        var tokenClientBuilder =
            services.AddHttpClient("NodeRedApiTokenClient");

        tokenClientBuilder
            .ConfigureHttpClient(httpClient =>
            {
                httpClient.BaseAddress = new Uri(nodeRedSettings.BaseAddress);
            });

        AddRetryPolicy(tokenClientBuilder);

        var clientBuilder =
            services
                .AddHttpClient<INodeRedApiClient, NodeRedApiClient>();
        
        clientBuilder
            .ConfigureHttpClient(httpClient =>
            {
                httpClient.BaseAddress = new Uri(nodeRedSettings.BaseAddress);
            });

        // Added before the retry policy, so it is the outer handler: one token is attached per
        // call, and every retry resends that token.
        clientBuilder
            .AddHttpMessageHandler<NodeRedApiTokenHandler>();
        
        AddRetryPolicy(clientBuilder);
        
        services
            .AddOptions<NodeRedApiOptions>();
    }

    private static void AddRetryPolicy(IHttpClientBuilder clientBuilder)
    {
        // Retries network errors, 5xx and 408 responses up to 5 times, 2 seconds apart, for at
        // most 6 attempts and 10 seconds of waiting.
        clientBuilder
            .AddTransientHttpErrorPolicy(builder =>
                builder.WaitAndRetryAsync(5, _ => TimeSpan.FromSeconds(2)));
    }
}
