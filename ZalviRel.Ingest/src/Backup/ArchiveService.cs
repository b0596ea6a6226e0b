using ZalviRel.Core.Archive;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Ingest.Import;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Ingest.Backup;

/// <summary>
/// Moves a shooting to an archive drive.
/// <para>
/// The transfer is the same verified one every other move uses – copy everything first, check it,
/// and only then delete the source. A failure can never leave a shooting deleted from the working
/// drive without a complete copy on the archive.
/// </para>
/// </summary>
public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>
    /// One gibibyte (1073741824 bytes) kept free on the archive drive beyond the bytes to be moved.
    /// </summary>
    private const long SafetyMargin = 1073741824L;

    private readonly IAssetRepository _assets;
    private readonly IAssetLocationRepository _locations;
    private readonly ISettingsRepository _settings;
    private readonly IArchiveDriveScanner _driveScanner;
    private readonly IArchiveTargetRepository _archiveTargets;
    private readonly VerifiedTransfer _transfers;

    public ArchiveService(
        IAssetRepository assets,
        IAssetLocationRepository locations,
        ISettingsRepository settings,
        IArchiveDriveScanner driveScanner,
        IArchiveTargetRepository archiveTargets,
        IContentHasher hasher)
    {
        _assets = assets;
        _locations = locations;
        _settings = settings;
        _driveScanner = driveScanner;
        _archiveTargets = archiveTargets;
        _transfers = new VerifiedTransfer(hasher);
    }

    public Task<ArchiveResult> BackUpShootingAsync(
        Guid shootingId,
        Guid targetId,
        IProgress<WorkingMoveProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        TransferToDriveAsync(shootingId, targetId, progress, cancellationToken);

    /// <summary>
    /// Copies the shooting's library files with verified copies to the same relative paths on the
    /// connected archive drive, then the rest of its folder beside them, and records the drive as a
    /// copy of every asset whose files all verified there. Nothing is deleted from the library.
    /// </summary>
    private async Task<ArchiveResult> TransferToDriveAsync(
        Guid shootingId,
        Guid targetId,
        IProgress<WorkingMoveProgress>? progress,
        CancellationToken cancellationToken)
    {
        List<string> failures = [];
        ArchiveDrive? drive = (await _driveScanner.GetConnectedTargetsAsync(cancellationToken))
            .FirstOrDefault(connected => connected.TargetId == targetId);
        if (drive is null)
        {
            failures.Add("The archive drive is not connected.");
            return new ArchiveResult(0, 0, failures, false);
        }

        IReadOnlyList<Asset> all = await _assets.QueryAsync(new AssetQuery { ShootingId = shootingId, ExcludeTrashed = true }, cancellationToken);
        // Files in working storage are not in the library folder yet: they fail the run rather than
        // leaving the archive silently short.
        failures.AddRange(all.Where(asset => asset.StorageLocation == StorageLocation.Working)
            .Select(asset => asset.FileName + asset.FileExtension + ": still in working storage."));
        List<Asset> shootingAssets = [.. all.Where(asset => asset.StorageLocation == StorageLocation.Home && asset.RelativePath is not null)];
        if (shootingAssets.Count == 0)
            return new ArchiveResult(0, 0, failures, false);

        string sourceRoot = LibraryRoots.Of(await _settings.GetLibraryRootsAsync(cancellationToken), shootingAssets.Select(asset => asset.RelativePath));
        string sourceFolder = ShootingFolder(sourceRoot, shootingAssets);
        if (WhyItDoesNotFit(sourceFolder, drive) is { } reason)
        {
            failures.Add(reason);
            return new ArchiveResult(0, 0, failures, false);
        }

        List<VerifiedTransfer.AssetTransfer> pending = [.. shootingAssets
            .Select(asset => new VerifiedTransfer.AssetTransfer(asset, VerifiedTransfer.PlanFiles(asset, sourceRoot, drive.RootPath)))];
        (int files, long bytes, List<VerifiedTransfer.AssetTransfer> completed, bool cancelled) =
            await _transfers.TransferAllAsync(pending, failures, _ => Task.CompletedTask, false, progress, cancellationToken);

        // The rest of the folder follows only a clean transfer, and never when the shooting's
        // files lie at the library root itself.
        if (!cancelled && failures.Count == 0 && !LibraryRoots.PathsMatch(sourceFolder, sourceRoot))
        {
            try
            {
                HashSet<string> planned = pending.SelectMany(entry => entry.Files).Select(file => file.SourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                VerifiedTransfer.SweepOutcome swept = await _transfers.SweepAsync(
                    sourceFolder, ShootingFolder(drive.RootPath, shootingAssets), false, failures, cancellationToken, planned);
                files += swept.Files;
                bytes += swept.Bytes;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
        }

        // Recorded without the token: copies that verified on the drive are never left unrecorded.
        if (completed.Count > 0)
        {
            await _locations.RegisterCopiesAsync(AssetCopyKind.ArchiveDrive, drive.TargetId,
                [.. completed.Select(entry => new AssetCopyRecord(entry.Asset.Id, OriginalBytes(entry.Files)))],
                DateTime.UtcNow, CancellationToken.None);
        }

        return new ArchiveResult(files, bytes, failures, cancelled);
    }

    /// <summary>
    /// Reads only the first planned file's target; a missing file or one that cannot be read right
    /// now gives null. An empty list throws rather than returning null.
    /// </summary>
    private static long? OriginalBytes(List<PlannedFile> files)
    {
        try
        {
            FileInfo file = new FileInfo(files[0].TargetPath);
            return file.Exists
                ? file.Length
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            /* Ignore if we cannot look at the file now. */
            return null;
        }
    }

    /// <summary>
    /// The title is left empty, so the folder comes from the assets alone; forward slashes are
    /// turned into this platform's separator before joining with the root.
    /// </summary>
    private static string ShootingFolder(string root, IReadOnlyList<Asset> shootingAssets) =>
        Path.Combine(root, LibraryPathBuilder.ShootingRelativeFolder(shootingAssets, new Core.Models.Shootings.Shooting { Title = string.Empty })
            .Replace('/', Path.DirectorySeparatorChar));

    private static string? WhyItDoesNotFit(string sourceFolder, ArchiveDrive drive)
    {
        // The Lightroom catalog is not counted in the size check.
        long needed = VerifiedTransfer.FolderBytes(sourceFolder, includeLightroomCatalog: false);

        // Null means it fits. Example: 50 GiB to move needs more than 51 GiB free, so 51 GiB free
        // is rejected.
        return needed + SafetyMargin > drive.FreeBytes
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Not enough space on '{drive.RootPath}': {needed} bytes to move, {drive.FreeBytes} bytes free.")
            : null;
    }
}
