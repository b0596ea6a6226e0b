namespace ZalviRel.Core.Editing.Resolve;

/// <summary>Where a Resolve "Open" run is, as reported back to the initiating device host. Importing means the
/// Host device is asking Resolve to ingest the media at the shooting's media root; Opened means
/// Resolve reported the clips imported (<see cref="DaVinciResolveOpenResult.ImportedClipCount"/>
/// says how many); Failed carries the outcome in <see cref="DaVinciResolveOpenResult.ErrorDetail"/>.</summary>
public enum DaVinciResolveOpenStatus
{
    /// <summary>The Host device is asking Resolve to ingest the media.</summary>
    Importing,

    /// <summary>Resolve reported the clips imported.</summary>
    Opened,

    /// <summary>The Resolve open did not succeed.</summary>
    Failed,
    NoAssets,
    NotRunning,
    ScriptingUnavailable,
    Busy,
    BridgeError,

    /// <summary>Live mode only: the shooting's Resolve Project is in the
    /// cloud but could not be fetched — the open proceeds on the working
    /// copy (safe beside the project-file lock) and the retry that lands
    /// here is what the request intake's lever re-runs within two minutes.</summary>
    ProjectFileUnavailable,
}
