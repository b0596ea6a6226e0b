using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Media.Sources;

/// <summary>
/// The folder an asset's relative path starts from on this machine: the working root for a
/// working copy, the mounted archive drive for an archived asset, otherwise the library root.
/// </summary>
internal static class SourceRoots
{
    /// <summary>Null when the asset has no path or its place is not reachable here (no working
    /// root set, or its archive drive is not connected or no scanner is given).</summary>
    public static async Task<string?> ResolveAsync(ISettingsRepository settings, IArchiveDriveScanner? archiveDrives,
        StorageLocation location, Guid? archiveTargetId, string? relativePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(relativePath)) return null;
        switch (location)
        {
            case StorageLocation.Working:
                var working = await settings.GetValueAsync("WorkingRoot", cancellationToken);
                return string.IsNullOrWhiteSpace(working) ? null : working;
            case StorageLocation.Archive:
                if (archiveTargetId is not { } target || archiveDrives is null) return null;
                var drives = await archiveDrives.GetConnectedTargetsAsync(cancellationToken);
                return drives.FirstOrDefault(drive => drive.TargetId == target)?.RootPath;
            default:
                var library = await settings.GetValueAsync("LibraryRoot", cancellationToken);
                return string.IsNullOrWhiteSpace(library) ? IngestDefaults.DefaultLibraryRoot() : library;
        }
    }
}
