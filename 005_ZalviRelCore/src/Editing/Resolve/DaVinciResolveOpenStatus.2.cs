namespace ZalviRel.Core.Editing.Resolve;

/// <summary>
/// Result of opening a shooting in Resolve; the bridge values mirror BridgeStatus.
/// </summary>
public enum DaVinciResolveOpenStatus
{
    Opened,
    NoAssets,
    NotRunning,
    ScriptingUnavailable,
    Busy,
    BridgeError,

    /// <summary>Live mode only: the shooting's Resolve Project is in the
    /// cloud but could not be fetched — the open proceeds on the working
    /// copy (safe beside the project-file lock) and the retry that lands
    /// here is what the request intake's lever re-runs within two minutes.</summary>
    ProjectFileUnavailable
}
