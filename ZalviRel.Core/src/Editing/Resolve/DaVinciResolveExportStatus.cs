namespace ZalviRel.Core.Editing.Resolve;

/// <summary>Where a Resolve "Export" run is, as reported back to the initiating device host. Exporting means the
/// Host device is building the .drp; Exported means it finished and saved the file
/// (<see cref="DaVinciResolveExportResult.ProjectFilePath"/> says where); Failed carries the
/// outcome in <see cref="DaVinciResolveExportResult.ErrorDetail"/> — which may still hold a
/// success sentence when the project saved but the render could not begin.</summary>
public enum DaVinciResolveExportStatus
{
    /// <summary>The Host device is building the .drp.</summary>
    Exporting,

    /// <summary>The Host device finished and saved the project file.</summary>
    Exported,

    /// <summary>The Resolve export did not succeed.</summary>
    Failed,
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
    NotSent,
}
