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
}
