using System;
using System.Linq;

namespace ZalviRel.Core.Storage;

/// <summary>
/// The suffixes an unfinished (partial) file may use, so they can be told apart from finished ones
/// </summary>
public static class PartialFiles
{
    /// <summary>The suffix the ingester adds to a file that may be mid-ingest</summary>
    public const string IngestExtension = ".ingestpart";

    /// <summary>The suffix the mover adds to a file it is moving between places</summary>
    public const string MoveExtension = ".movepart";

    /// <summary>The suffix the sidecar watcher adds while reading an XML sidecar</summary>
    public const string SidecarExtension = ".xmppart";

    /// <summary>The suffix the editing protection adds while copying a protected tree</summary>
    public const string EditCopyExtension = ".copypart";

    /// <summary>Whether a path names an unfinished (partial) file rather than a finished one</summary>
    public static bool IsPartial(string path)
    {
        // Matching ignores case, so a name ending ".IngestPart" also counts as partial. Only the
        // ending is checked, so a partial suffix in the middle of a name does not make the path
        // partial.
        return path.EndsWith(IngestExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(MoveExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(SidecarExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(EditCopyExtension, StringComparison.OrdinalIgnoreCase);
    }
}
