using ZalviRel.Core.Configuration;
using ZalviRel.Editors.CaptureOne;
using ZalviRel.Editors.Common;
using ZalviRel.Editors.Resolve;
using ZalviRel.Editors.Resolve.Proxies;
using ZalviRel.Editors.Resolve.Render;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Editing.Resolve;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the Capture One editing handoff, the DaVinci Resolve editing handoff, and the
    /// singleton <see cref="IDaVinciResolveBridge"/>, with the Resolve queues, backup and renders
    /// built on them.
    /// </summary>
    public static IServiceCollection AddEditors(this IServiceCollection services)
    {
        // Editing services are scoped per request; the bridge is a singleton so one Resolve
        // connection is shared.
        ArgumentNullException.ThrowIfNull(services);

        services.AddScoped<ICaptureOneEditingService, CaptureOneEditingService>();
        services.AddScoped<IEditingEndService, EditingEndService>();
        // The Resolve service keeps its notes of this device under the program's data folder.
        services.AddScoped<IDaVinciResolveEditingService>(provider => ActivatorUtilities.CreateInstance<DaVinciResolveEditingService>(
            provider, Path.Combine(AppDirectories.DataDirectory, "Resolve", "Sync")));
        services.AddSingleton<DaVinciResolveBridge>();
        services.AddSingleton<IDaVinciResolveBridge>(provider => provider.GetRequiredService<DaVinciResolveBridge>());
        services.AddSingleton<IResolveRenderBridge, ResolveRenderBridge>();
        services.AddScoped<IResolveRenders, ResolveRenders>();
        services.AddSingleton<IHostWorkHandler, ResolveRenderWorkHandler>();
        services.AddSingleton(provider => new ResolveProjects(provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<ResolveProjects>>(), DaVinciResolveBridge.IsResolveRunning));
        services.AddSingleton<IResolveProjects>(provider => provider.GetRequiredService<ResolveProjects>());
        services.AddSingleton<ResolveProxies>();
        services.AddSingleton<IResolveProxies>(provider => provider.GetRequiredService<ResolveProxies>());
        services.AddSingleton(provider => new ResolveProjectBackup(provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<TimeProvider>(), HostIdentity.Id, provider.GetRequiredService<ILogger<ResolveProjectBackup>>(), DaVinciResolveBridge.IsResolveRunning));
        return services;
    }

    /// <summary>Starts the Resolve project queue, after the queue the last run saved is back, the proxy queue and the project backup.</summary>
    public static IServiceProvider StartEditors(this IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        var projects = services.GetRequiredService<ResolveProjects>();
        _ = projects.ResumeAsync().ContinueWith(_ => projects.Start(), TaskScheduler.Default);
        services.GetRequiredService<ResolveProxies>().Start();
        services.GetRequiredService<ResolveProjectBackup>().Start();
        return services;
    }
}
