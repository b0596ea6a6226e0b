using System.Net;
using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Editors.Lightroom.Looks;
using ZalviRel.Interfaces.Editing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// Where the Lightroom plug-in reaches the program: JSON over HTTP on loopback, on a free port that
/// is written with a fresh token to <see cref="LightroomBridgeEndpoint.FileName"/>. Every request
/// carries the token and the protocol version; every answer carries the version.
/// </summary>
/// <remarks>
/// Routes: <c>hello</c> (the plug-in's identity), <c>next</c> (the long poll for the next command),
/// <c>answer/{id}</c> (a command's answer), <c>presence</c> (what the open catalog holds),
/// <c>state</c> (marks changed in Lightroom), <c>looks</c> (rendered looks), <c>export</c> (one
/// exported picture) and <c>action/end-editing</c>.
/// </remarks>
public sealed partial class LightroomBridgeListener(
    LightroomBridge bridge,
    IServiceScopeFactory scopes,
    ILogger<LightroomBridgeListener> logger,
    string endpointPath) : IAsyncDisposable
{
    /// <summary>The header that carries the protocol version, both ways.</summary>
    public const string ProtocolHeader = "X-ZalviRel-Protocol";

    /// <summary>How long one poll waits at most; the plug-in polls every 25 seconds while idle.</summary>
    private static readonly TimeSpan LongestPoll = TimeSpan.FromSeconds(25);

    private WebApplication? _app;

    /// <summary>Where the plug-in finds the listener, once it listens.</summary>
    public LightroomBridgeEndpoint? Endpoint { get; private set; }

    /// <summary>Listens on a free loopback port and publishes the endpoint file.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // The program's own start and end govern the listener, not the console's.
        builder.Services.AddSingleton<IHostLifetime, ProgramLifetime>();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        _app = builder.Build();
        _app.Use(GuardAsync);
        Map(_app);
        await _app.StartAsync(cancellationToken);

        Endpoint = LightroomBridgeEndpoint.Create(new Uri(_app.Urls.First()).Port);
        Endpoint.Write(endpointPath);
        LogListening(logger, Endpoint.Port, endpointPath);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    /// <summary>Refuses a request without the token or the protocol version, and stamps every answer with the version.</summary>
    private async Task GuardAsync(HttpContext context, RequestDelegate next)
    {
        context.Response.Headers[ProtocolHeader] = LightroomBridgeProtocol.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (Endpoint is not { } endpoint
            || context.Request.Headers.Authorization.ToString() != "Bearer " + endpoint.Token)
        {
            LogRefused(logger, context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        if (!int.TryParse(context.Request.Headers[ProtocolHeader], out var protocol) || protocol < LightroomBridgeProtocol.PresenceSince)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        await next(context);
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/hello", async (HttpContext context) =>
        {
            bridge.Hello(await ReadAsync<LightroomPluginInfo>(context));
            return Answer(new { LightroomBridgeProtocol.Version });
        });

        app.MapPost("/next", async (HttpContext context, double? wait) =>
        {
            var poll = TimeSpan.FromSeconds(Math.Clamp(wait ?? LongestPoll.TotalSeconds, 0, LongestPoll.TotalSeconds));
            return await bridge.NextCommandAsync(poll, context.RequestAborted) is { } command
                ? Answer(command)
                : Results.NoContent();
        });

        app.MapPost("/answer/{id:guid}", async (HttpContext context, Guid id) =>
            bridge.Complete(id, await ReadAsync<JsonElement>(context)) ? Results.Ok() : Results.StatusCode(StatusCodes.Status410Gone));

        app.MapPost("/presence", async (HttpContext context) =>
        {
            using var scope = scopes.CreateScope();
            if (scope.ServiceProvider.GetService<ILightroomRemovals>() is LightroomRemovals removals)
            {
                await removals.ReportAsync(await ReadAsync<LightroomPresenceReport>(context), context.RequestAborted);
            }

            return Results.Ok();
        });

        app.MapPost("/state", async (HttpContext context) =>
        {
            using var scope = scopes.CreateScope();
            var written = await scope.ServiceProvider.GetRequiredService<LightroomSync>()
                .ApplyAsync(scope.ServiceProvider, await ReadAsync<LightroomStateReport>(context), context.RequestAborted);
            return Answer(new { Written = written });
        });

        app.MapPost("/looks", async (HttpContext context) =>
        {
            var files = await ReadAsync<List<LightroomLookFile>>(context);
            using var scope = scopes.CreateScope();
            var accepted = await scope.ServiceProvider.GetRequiredService<LightroomLookIntake>()
                .AcceptAsync(files, context.RequestAborted);
            return Answer(new LightroomLooksAnswer(accepted));
        });

        app.MapPost("/export", async (HttpContext context, Guid assetId, string fileName, bool? needsOriginal) =>
        {
            using var scope = scopes.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<LightroomExportIntake>()
                .AcceptAsync(assetId, fileName, context.Request.Body, needsOriginal ?? false, context.RequestAborted);
            return Answer(new LightroomExportAnswer(result.Status, result.StoredPath));
        });

        app.MapPost("/action/" + LightroomBridgeProtocol.Actions.EndEditing, async (HttpContext context) =>
        {
            var request = await ReadAsync<EndEditingRequest>(context);
            using var scope = scopes.CreateScope();
            // Ending the edit is answered only where a program that ends it is here.
            if (scope.ServiceProvider.GetService<IEditingEndService>() is not { } ending)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            return Answer(await ending.EndEditingAsync(request.ShootingId, request.Owner, cancellationToken: context.RequestAborted));
        });
    }

    private static async Task<T> ReadAsync<T>(HttpContext context) =>
        await JsonSerializer.DeserializeAsync<T>(context.Request.Body, LightroomBridgeProtocol.Json, context.RequestAborted)
            ?? throw new BadHttpRequestException("The request has no body.");

    private static IResult Answer<T>(T value) => Results.Json(value, LightroomBridgeProtocol.Json);

    /// <summary>A lifetime that waits for nothing: the listener is stopped when the program disposes it.</summary>
    private sealed class ProgramLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>The end-editing action: the shooting and who ends it.</summary>
    private sealed record EndEditingRequest(Guid ShootingId, Guid Owner);

    [LoggerMessage(Level = LogLevel.Information, Message = "The Lightroom bridge listens on 127.0.0.1:{Port}; its endpoint is {Path}.")]
    private static partial void LogListening(ILogger logger, int port, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A request to the Lightroom bridge ({Path}) came without the right token and was refused.")]
    private static partial void LogRefused(ILogger logger, string path);
}
