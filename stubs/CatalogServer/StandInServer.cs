// Stands in for the ZalviRel Server and its sign-in service, which are not part of this code:
// the composition — configuration, loopback check, bearer check and the route groups.
using System.Text.Json.Serialization;
using ZalviRel.Core.Catalog;

namespace ZalviRel.StandIn;

/// <summary>
/// Builds one stand-in server. Every instance has its own store, sign-in state and storage folder,
/// so a test can run several in one process: <c>Create(["--urls", "http://127.0.0.1:0"])</c>,
/// <c>StartAsync</c>, read <c>app.Urls</c>, then <c>StopAsync</c>.
/// </summary>
public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

        // Only its own settings (embedded), then ZALVIREL_STANDIN_* variables, then the command line.
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .AddJsonStream(typeof(StandInServer).Assembly.GetManifestResourceStream("ZalviRel.StandIn.appsettings.json")!)
            .AddEnvironmentVariables("ZALVIREL_STANDIN_")
            .AddCommandLine(args);
        RequireLoopback(builder.Configuration["urls"]);

        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // The client's own wire format: web defaults, string enums, the Asset "$type" subtypes.
            options.SerializerOptions.ReferenceHandler = CatalogWireFormat.Json.ReferenceHandler;
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
            options.SerializerOptions.TypeInfoResolver = CatalogWireFormat.Json.TypeInfoResolver;
        });
        builder.Services.AddSingleton<SignIn>();
        builder.Services.AddSingleton<Store>();
        builder.Services.AddSingleton<Bucket>();
        builder.Services.AddSingleton<Google>();

        var app = builder.Build();
        var signIn = app.Services.GetRequiredService<SignIn>();

        app.Use(async (context, next) =>
        {
            // The catalog, storage, system-info and update routes want a bearer this service issued
            // (or the configured machine token); the sign-in, bucket and Google routes check their own keys.
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                context.Response.Headers["X-Catalog-Version"] = "1";
                if (!signIn.AcceptsBearer(context.Request.Headers.Authorization.ToString()))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("A bearer token issued by the sign-in service (or the configured machine token) is required");
                    return;
                }
            }

            await next(context);
        });

        signIn.Map(app);
        var catalog = app.MapGroup("/api/catalog");
        CatalogRoutes.Map(catalog, app);
        AssetRoutes.Map(catalog, app);
        LibraryRoutes.Map(catalog, app);
        StorageRoutes.Map(app);
        SystemRoutes.Map(app);
        Google.Map(app);
        return app;
    }

    /// <summary>The stand-in answers this machine only: every configured address must be loopback.</summary>
    private static void RequireLoopback(string? urls)
    {
        foreach (var url in (urls ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var host = Uri.TryCreate(url.Replace("://*", "://any").Replace("://+", "://any"), UriKind.Absolute, out var uri) ? uri.Host : url;
            if (host is not ("127.0.0.1" or "[::1]" or "localhost"))
            {
                throw new InvalidOperationException($"The stand-in listens on loopback only; '{url}' is not a loopback address.");
            }
        }
    }
}
