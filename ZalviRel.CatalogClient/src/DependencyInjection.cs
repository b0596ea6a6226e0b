using ZalviRel.CatalogClient.Http;
using ZalviRel.CatalogClient.Repositories;
using ZalviRel.CatalogClient.Repositories.Materials;
using ZalviRel.CatalogClient.Repositories.Renders;
using ZalviRel.CatalogClient.Services;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Delivery;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.CatalogClient;

/// <summary>
/// Registers the client side of the network catalog. The desktop registers it in place of
/// the SQLite catalog when its settings point at a server; its repository interfaces are the
/// ones stations already consume, so nothing above notices the swap.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the API-backed repositories, the shooting-delivery transfer and the catalog
    /// dump source, reading the server address and API token from <c>Server:*</c>.
    /// </summary>
    /// <param name="services">The service collection to extend.</param>
    /// <param name="configuration">The configuration, which must hold <c>Server:BaseUrl</c> and may hold <c>Server:CatalogApiToken</c>.</param>
    /// <returns>The same <see cref="IServiceCollection"/>, for chaining.</returns>
    public static IServiceCollection AddCatalogClient(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var baseUrl = configuration["Server:BaseUrl"];
        var token = configuration["Server:CatalogApiToken"];
        // The trailing slash keeps relative request paths under api/catalog/ instead of replacing
        // its last segment.
        var endpoint = ZalviRel.Core.Diagnostics.ServerConnectionDefaults.TryBuildUri(baseUrl, "api/catalog/");

        // A missing or malformed address fails here at startup, not on the first catalog request.
        if (endpoint is null)
        {
            throw new InvalidOperationException(
                "The catalog is configured as remote but 'Server:BaseUrl' holds no usable http(s) address.");
        }

        // One HttpClient and one token handler serve the whole process; the handler's dependencies
        // come from the root provider when this singleton is first resolved. A null token is
        // passed through as is.
        services.AddSingleton(provider => new CatalogHttpClient(
            CreateHttpClient(endpoint, Authorization(provider, token), TimeSpan.FromSeconds(30))));

        // Registered as the concrete type so the six interfaces below resolve to one shared
        // instance per scope. GetService yields null when no ICatalogNotifier is registered, and
        // the repository receives that null.
        services.AddScoped(provider => new ApiAssetRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        // Each alias forwards to the concrete registration; giving an interface its own factory
        // would split it into a separate instance with separate state.
        services.AddScoped<IAssetRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());
        services.AddScoped<IAssetHashRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());
        services.AddScoped<IAssetMarkRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());
        services.AddScoped<IAssetAnalysisRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());
        services.AddScoped<IAssetBinRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());
        services.AddScoped<IAssetLocationRepository>(provider => provider.GetRequiredService<ApiAssetRepository>());

        services.AddScoped<IShootingRepository>(provider => new ApiShootingRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<IClientRepository>(provider => new ApiClientRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<IProjectRepository>(provider => new ApiProjectRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<IAssetDerivationRepository>(provider => new ApiAssetDerivationRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<ICollectionRepository>(provider => new ApiCollectionRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<IUploadRepository>(provider => new ApiUploadRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        // A singleton is allowed here because its only dependency, CatalogHttpClient, is itself a
        // singleton, so no scoped service is captured.
        services.AddSingleton<ICatalogDumpSource, ApiCatalogDumpSource>();
        services.AddScoped<IShootingDeliveryService, ApiShootingDelivery>();
        services.AddScoped<IUserRepository, ApiUserRepository>();
        services.AddScoped<IHostInventoryRepository, ApiHostInventoryRepository>();
        services.AddScoped<IHostWorkRepository, ApiHostWorkRepository>();
        services.AddScoped<IArchiveTargetRepository, ApiArchiveTargetRepository>();
        services.AddScoped<IMaterialRepository>(provider => new ApiMaterialRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        services.AddScoped<IRenderOrderRepository>(provider => new ApiRenderOrderRepository(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetService<ICatalogNotifier>()));

        // Per-machine preferences, shared by every window of the process.
        services.AddSingleton<MachineSettingsStore>();

        services.AddScoped<ISettingsRepository, ApiSettingsRepository>();

        services.AddScoped<IMediaCachePublisher, MediaCachePublisher>();
        // AddScoped appends, so any other IHostWorkHandler registrations are still resolved
        // alongside this one when handlers are requested as a sequence.
        services.AddScoped<IHostWorkHandler, MediaCacheWorkHandler>();

        // One per process and shared by every window.
        services.AddSingleton<CatalogEventReceiver>();

        return services;
    }

    /// <summary>
    /// Registers the client half of the server's managed storage: the bearer-routed file and object
    /// requests and the Google access-token ticket redemption — everything a machine
    /// needs to receive and mint managed files through the server.
    /// </summary>
    /// <param name="services">The service collection to extend.</param>
    /// <returns>The same <see cref="IServiceCollection"/>, for chaining.</returns>
    /// <remarks>The catalog client registration must have run first: the Google ticket redemption rides
    /// the catalog client's token handler.</remarks>
    public static IServiceCollection AddManagedStorage(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Its own unlimited timeout, not sharing the catalog client's thirty seconds: object bodies
        // stream with no timeout of their own, and a blob upload can legitimately outlast that.
        services.AddSingleton(new BucketHttpClient(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }));

        // Registered as the concrete type so IRemoteStorage and IObjectSigner share one instance
        // per scope.
        services.AddScoped(provider => new ApiRemoteStorage(
            provider.GetRequiredService<CatalogHttpClient>(),
            provider.GetRequiredService<BucketHttpClient>().Client));
        services.AddScoped<IRemoteStorage>(provider => provider.GetRequiredService<ApiRemoteStorage>());
        services.AddScoped<IObjectSigner>(provider => provider.GetRequiredService<ApiRemoteStorage>());

        // Needs the CatalogHttpClient from AddCatalogClient; without it, GetRequiredService throws
        // when this is first resolved, not at registration.
        services.AddScoped<IGoogleAccessTokens>(provider => new ServerGoogleAccessTokens(
            provider.GetRequiredService<CatalogHttpClient>()));

        return services;
    }

    private static CatalogTokenHandler Authorization(IServiceProvider provider, string? token)
        => new(provider.GetRequiredService<ISessionStore>(),
               provider.GetRequiredService<IIdentityProvider>(),
               provider.GetRequiredService<TimeProvider>(),
               token,
               provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CatalogTokenHandler>>());

    private static HttpClient CreateHttpClient(Uri endpoint, CatalogTokenHandler authorization, TimeSpan timeout)
    {
        // The token handler forwards requests to this handler, so it must be attached before the
        // client sends anything.
        authorization.InnerHandler = new HttpClientHandler();

        // Every request carries X-Catalog-Version: 1. The invariant culture keeps the digits the
        // same whatever the machine's locale.
        var client = new HttpClient(authorization)
        {
            BaseAddress = endpoint,
            Timeout = timeout,
            DefaultRequestHeaders =
            {
                { "X-Catalog-Version",
                  1.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            },
        };

        return client;
    }
}
