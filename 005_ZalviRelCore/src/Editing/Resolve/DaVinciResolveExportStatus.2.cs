namespace ZalviRel.Core.Editing.Resolve;

/// <summary>
/// Result of exporting a shooting to Resolve; the bridge values mirror BridgeStatus.
/// </summary>
public enum DaVinciResolveExportStatus
{
    Exported,
    UpToDate,
    NoAssets,
    NotRunning,
    ScriptingUnavailable,
    Busy,
    BridgeError,
    /// <summary>
    /// The Resolve project file changed after the last sync, so nothing was overwritten.
    /// </summary>
    ProjectFileNewer,
    Conflict,
    /// <summary>
    /// Nothing was sent to Resolve.
    /// </summary>
    NotSent
}
