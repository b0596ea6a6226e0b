// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BlazorBlueprint.Components;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds the toast and dialog services, one of each per scope (per window), and the default
    /// localizer unless an IBbLocalizer is already registered.
    /// </summary>
    public static IServiceCollection AddBlazorBlueprintComponents(this IServiceCollection services)
    {
        services.TryAddScoped<ToastService>();
        services.TryAddScoped<DialogService>();
        services.TryAddScoped<IBbLocalizer, DefaultBbLocalizer>();
        return services;
    }
}
