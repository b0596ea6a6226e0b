using ZalviRel.Interfaces.Editing;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Editors;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the Capture One editing handoff, the DaVinci Resolve editing handoff, and the
    /// singleton <see cref="IDaVinciResolveBridge"/>.
    /// </summary>
    public static IServiceCollection AddEditors(this IServiceCollection services)
    {
        // Editing services are scoped per request; the bridge is a singleton so one Resolve
        // connection is shared.
        ArgumentNullException.ThrowIfNull(services);

        services.AddScoped<ICaptureOneEditingService, CaptureOneEditingService>();
        services.AddScoped<IDaVinciResolveEditingService, DaVinciResolveEditingService>();
        services.AddSingleton<IDaVinciResolveBridge, DaVinciResolveBridge>();
        return services;
    }
}
