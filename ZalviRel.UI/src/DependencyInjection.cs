using BlazorBlueprint.Components;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Authorization;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using ZalviRel.UI.Services.Editing;
using ZalviRel.UI.Services.Jobs;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.UI;

/// <summary>
/// Registration helpers that slot the console into a host's service container. Everything the UI
/// consumes is an <see cref="ZalviRel.Interfaces"/> abstraction, so the implementations come
/// from wherever the host registers them; this only wires the UI-side pieces:
/// BlazorBlueprint's theming, ToastService, dialog/alert services in one call.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Adds the shared console's UI-side services. Call after the host has registered its
    /// implementations of the UI's <c>ZalviRel.Interfaces</c> services.
    /// </summary>
    public static IServiceCollection AddZalviRelUi(this IServiceCollection services)
    {
        // A null collection fails here with ArgumentNullException rather than deep inside a
        // framework registration call.
        ArgumentNullException.ThrowIfNull(services);
        // ZalviRel's culture-aware wording layered over BlazorBlueprint's defaults: supplied ahead
        // of the framework registration below.
        services.AddScoped<IBbLocalizer, BlueprintLocalizer>();
        // Registered after IBbLocalizer so the console's localizer is already in the container
        // when the component library adds its own services.
        services.AddBlazorBlueprintComponents();
        // The Jobs-group sidebar badge: a scoped per-circuit cache.
        services.AddScoped<SidebarCounts>();
        // The light/dark colour-mode — one small scoped service.
        services.AddScoped<ThemeService>();
        services.AddScoped<CatalogProbe>();
        // The Photos gallery's thumbnail size, persisted as an ZalviRel setting; loads lazily.
        services.AddScoped<GalleryPreferences>();
        // The in-app image editor's session. Scoped so a circuit gets its own session.
        services.AddScoped<EditingSessionProvider>();
        // Catalog policies.
        CatalogPolicies.AddCatalogAuthorization(services);
        // Exposes the host's AuthenticationState as a cascading value the whole tree reads, so the
        // catalog guard's <see cref="AuthorizeView"/> can see who the current user is.
        services.AddCascadingAuthenticationState();
        // App-wide long-job status: singleton so a job keeps running across navigations and any running
        // job can be surfaced from any page and cancelled.
        services.AddSingleton<IBackgroundActivity, BackgroundActivity>();
        // Returns the same collection so the call can be chained with further registrations in the
        // host.
        return services;
    }
}
