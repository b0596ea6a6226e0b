namespace ZalviRel.Core.Editing.Resolve;

/// <summary>The outcome of an "Export" run on a device host — what the Host device reports back to
/// the initiating device host as a resolve_export_progress stream item. ProjectName and the file
/// path are constant across the run; Status changes from Exporting to Exported or Failed.
/// ProjectFilePath is the exact .drp the run wrote — ProjectName repeats, and the locator below
/// it re-resolves <i>all</i> .drps of a name, so the path is what the render job is pinned to.
/// ErrorDetail is set only on Failed.</summary>
public sealed record DaVinciResolveExportResult(
    DaVinciResolveExportStatus Status,
    string ProjectName,
    string ProjectFilePath,
    string ErrorDetail);
