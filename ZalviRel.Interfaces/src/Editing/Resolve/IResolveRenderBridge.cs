using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Render;

namespace ZalviRel.Interfaces.Editing.Resolve;

/// <summary>Owns DaVinci Resolve's complete hidden startup, relayed render options, jobs, and exit for the workbench.</summary>
/// <remarks>
/// Resolve can start its Workstation headlessly, listen for Resolve Control commands, and continue after that remote UI
/// window closes. This boundary hides the adopted
/// Workstation process and asks the workbench's own loopback bridge to start the installed zalviRel Control group, driven by
/// Resolve's documented bridge objects. When
/// the bridge is absent, Linux's documented headless Workstation process is started without replacing an already running one;
/// macOS neither starts nor repairs a headless Workstation. When startup cannot finish within a fixed interval, the request ends
/// with an explicit status instead of continuing with a partly started editing application.
/// </remarks>
public interface IResolveRenderBridge
{
    /// <summary>True while a visible or hidden DaVinci Resolve Workstation process is running on this machine.</summary>
    bool IsRunning();

    /// <summary>
    /// Starts Resolve's Workstation without a UI window when neither a visible nor an existing hidden process is running.
    /// A bridge relay still starts the installed zalviRel Control group inside the hidden process afterwards; direct
    /// process startup has no bridge object to run and therefore does not report that group as started.
    /// </summary>
    Task<bool> StartHeadlessAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns Resolve's UI-supported render formats and codec names for a project the workbench can name.</summary>
    Task<ResolveRenderOptions> GetOptionsAsync(
        string projectName, CancellationToken cancellationToken = default);

    /// <summary>Starts one Resolve render job using jobs relayed by the workbench, never the context menu or keyboard shortcuts.</summary>
    Task<ResolveRenderStarted> StartAsync(
        ResolveRenderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads Resolve's job status, de-interleaving its one flag-color timeline. Pass
    /// the previous answer's marks (null first): Resolve wipes the whole timeline the
    /// moment a job finishes, so the marks it cost are owed back to the person.
    /// </summary>
    Task<ResolveRenderProgress> GetProgressAsync(
        string projectName,
        string jobId,
        ResolveTimeline marks,
        CancellationToken cancellationToken = default);

    /// <summary>Stops a Resolve render job and deletes only that job.</summary>
    Task<BridgeResult> StopAsync(
        string projectName, string jobId, ResolveTimeline marks,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Quits the Resolve Workstation this tool owns: acknowledged jobs first, and no rendering or individual
    /// Control clips — only the shooting's own proxies, which this tool built and owns, go. Resolve's
    /// Workstation and zalviRel Control groups finish in parallel and either one may be the slower, so
    /// the process is given time to go before this answers.
    /// </summary>
    Task<BridgeResult> QuitAsync(CancellationToken cancellationToken = default);
}
