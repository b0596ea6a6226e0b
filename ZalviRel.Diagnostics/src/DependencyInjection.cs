/*
 * Registers diagnostics and self-test services through two independent extension methods, each
 * returning the same collection so calls can be chained.
 */
using ZalviRel.Diagnostics;
using ZalviRel.Diagnostics.Hardware;
using ZalviRel.Diagnostics.SelfTests;
using ZalviRel.Interfaces.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace ZalviRel.Diagnostics;

public static class DependencyInjection
{
    public static IServiceCollection AddDiagnostics(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<ISystemInfoProvider, LocalSystemInfoProvider>();
        return services;
    }

    public static IServiceCollection AddSelfTest(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddScoped<ISelfTestService, SelfTestService>();
        // The wrapper is built once at registration and added as a singleton, so every resolution
        // gets this same HttpClient.
        services.AddSingleton(new SelfTestHttpClient(new HttpClient()));

        return services;
    }
}
