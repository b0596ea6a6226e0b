using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Ingest.HostWork;

/// <summary>
/// Composition-root extensions for the ingest host-work runner.
/// </summary>
public static class HostWorkDependencyInjection
{
    /// <summary>
    /// Registers <see cref="HostWorkRunner"/> as a process-wide singleton.
    /// </summary>
    /// <param name="services">The service collection being composed.</param>
    /// <returns>The same <paramref name="services"/> collection, for chaining.</returns>
    public static IServiceCollection AddHostWork(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // With a singleton, every resolve returns the same runner instance.
        services.AddSingleton<HostWorkRunner>();
        return services;
    }

    /// <summary>
    /// Resolves the host-work runner once the container is built, so the singleton is created
    /// up front and lives for the whole process.
    /// </summary>
    /// <param name="services">The built service provider.</param>
    /// <returns>The same <paramref name="services"/> provider, for chaining.</returns>
    public static IServiceProvider StartHostWork(this IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The runner is resolved only for its side effect, so the singleton is created now and not
        // on first use. Calling this before AddHostWork throws, because the service is not
        // registered.
        services.GetRequiredService<HostWorkRunner>();
        return services;
    }
}
