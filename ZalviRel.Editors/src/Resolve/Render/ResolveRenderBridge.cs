using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Interfaces.Editing.Resolve;

namespace ZalviRel.Editors.Resolve.Render;

/// <summary>
/// Wraps the script bridge's render commands in typed results. Every method returns the bridge's
/// status and message even when the answer carries no `render` payload; missing fields then fall
/// back to false, empty lists or null.
/// </summary>
public sealed class ResolveRenderBridge(DaVinciResolveBridge bridge, TimeProvider? time = null)
    : IResolveRenderBridge
{
    /// <summary>
    /// Injectable so the start deadline and poll delay can be driven by a fake clock.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public bool IsRunning() => DaVinciResolveBridge.IsResolveRunning();

    /// <summary>
    /// A start that cannot be confirmed within two minutes is given up, so the
    /// clock is capped instead of letting a hung bridge hold the render forever.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// With a two-minute cap, this allows at most about forty probes before giving up.
    /// </summary>
    private static readonly TimeSpan StartPoll = TimeSpan.FromSeconds(3);

    public async Task<bool> StartHeadlessAsync(CancellationToken cancellationToken = default)
    {
        if (!Launch())
            return false;

        // The deadline is measured from after the launch, so the time `Process.Start` takes does
        // not count against it.
        var deadline = _time.GetUtcNow() + StartTimeout;
        while (_time.GetUtcNow() < deadline)
        {
            // The delay comes before the first probe because a just-launched Resolve cannot answer
            // yet. Cancellation surfaces as an exception rather than a false result.
            await Task.Delay(StartPoll, _time, cancellationToken);
            // Any status other than Ok, including an error, means "not ready yet" and keeps the
            // loop going until the deadline.
            var probe = await bridge.RunAsync("check", new { }, cancellationToken);
            if (probe.Status == BridgeStatus.Ok)
                return true;
        }
        // The launched process is left running; nothing here stops it when the wait times out.
        return false;
    }

    public async Task<ResolveRenderOptions> GetOptionsAsync(
        string projectName, CancellationToken cancellationToken = default)
    {
        var result = await bridge.RunAsync(
            "render-options", new { projectName }, cancellationToken);
        var answer = Read<OptionsAnswer>(result);

        return new ResolveRenderOptions(
            result.Status,
            result.Message,
            answer?.ProjectOpen ?? false,
            answer?.CurrentTimeline,
            answer?.Timelines ?? [],
            answer?.Presets ?? []);
    }

    public async Task<ResolveRenderStarted> StartAsync(
        ResolveRenderRequest request, CancellationToken cancellationToken = default)
    {
        var result = await bridge.RunAsync("render-start", request, cancellationToken);
        var answer = Read<StartAnswer>(result);

        return new ResolveRenderStarted(
            result.Status,
            result.Message,
            answer?.Reason,
            answer?.JobId,
            answer?.OutputFileName,
            answer?.Marks);
    }

    public async Task<ResolveRenderProgress> GetProgressAsync(
        string projectName, string jobId, ResolveTimeline marks,
        CancellationToken cancellationToken = default)
    {
        var result = await bridge.RunAsync(
            "render-status", new { projectName, jobId, marks }, cancellationToken);
        var answer = Read<ProgressAnswer>(result);

        return new ResolveRenderProgress(
            result.Status,
            result.Message,
            StateOf(answer?.State),
            Math.Clamp(answer?.Percent ?? 0, 0, 100),
            answer?.Error);
    }

    public Task<BridgeResult> StopAsync(
        string projectName, string jobId, ResolveTimeline marks,
        CancellationToken cancellationToken = default)
        => bridge.RunAsync("render-stop", new { projectName, jobId, marks }, cancellationToken);

    public Task<BridgeResult> QuitAsync(CancellationToken cancellationToken = default)
        => bridge.RunAsync("quit", new { }, cancellationToken);

    /// <summary>
    /// Anything unrecognised, including "failed", null or a different casing, maps to Failed
    /// rather than throwing.
    /// </summary>
    internal static ResolveRenderState StateOf(string? state) => state switch
    {
        "rendering" => ResolveRenderState.Rendering,
        "complete" => ResolveRenderState.Complete,
        "cancelled" => ResolveRenderState.Cancelled,
        "stalled" => ResolveRenderState.Stalled,
        "missing" => ResolveRenderState.Missing,
        _ => ResolveRenderState.Failed
    };

    /// <summary>The answer a bridge command carries in its `render` key.</summary>
    private static T? Read<T>(BridgeResult result)
        => result.Render is { } answer ? answer.Deserialize<T>(Json) : default;

    /// <summary>
    /// Nothing answers instantly: a headless Resolve has to load its database
    /// first. Launching the application is immediate; the wait for it to be
    /// scriptable is the caller's, and it is bounded.
    /// </summary>
    private static bool Launch()
    {
        var application = DaVinciResolveBridge.ApplicationPath();
        // False when no path or no installation is found, so the caller's wait loop never starts.
        if (application is null || !DaVinciResolveBridge.IsInstalled())
            return false;

        var start = new ProcessStartInfo
        {
            UseShellExecute = false,
        };

        // `open` returns as soon as the app is started, which is all that is
        // wanted here: a headless Resolve is not done when `open` is.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            start.FileName = application;
            // On other platforms the executable is run directly in headless mode.
            start.ArgumentList.Add("-nogui");
        }
        else
        {
            // On macOS the app is launched through `open`, and the headless flag reaches Resolve
            // after `--args`.
            start.FileName = "open";
            start.ArgumentList.Add("-a");
            start.ArgumentList.Add(application);
            start.ArgumentList.Add("--args");
            start.ArgumentList.Add("-nogui");
        }

        try
        {
            // Only the handle is disposed; the started process keeps running.
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // A missing or unstartable executable reports false instead of throwing. Other
            // exceptions still propagate.
            return false;
        }
    }

    /// <summary>Web defaults: the bridge's answers are camel-case.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record OptionsAnswer(
        bool ProjectOpen, string? CurrentTimeline,
        List<ResolveTimeline> Timelines, List<string> Presets);

    private sealed record StartAnswer(
        string? Reason, string? JobId, string? OutputFileName, ResolveTimeline? Marks);

    private sealed record ProgressAnswer(string? State, int? Percent, string? Error);
}
