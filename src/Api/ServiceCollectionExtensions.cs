using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.CRM.UI.Components.Api;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the typed API client and its options.
    /// </summary>
    public static IServiceCollection AddCrmApiClient(this IServiceCollection services, Action<CrmApiClientOptions> configure)
    {
        // Binds the caller's delegate into IOptions<CrmApiClientOptions>, which the client reads
        // at construction.
        services.Configure(configure);
        // Registers CrmApiClient as a typed HttpClient, so each resolved ICrmApiClient gets a
        // factory-managed HttpClient instance.
        services.AddHttpClient<ICrmApiClient, CrmApiClient>();
        return services;
    }
}
