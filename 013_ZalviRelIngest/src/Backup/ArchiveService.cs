using ZalviRel.Core.Archive;
using ZalviRel.Core.Editing;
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
        // Sidecars are not counted in the size check.
        long needed = VerifiedTransfer.FolderBytes(sourceFolder, sidecars: false);

        // Null means it fits. Example: 50 GiB to move needs more than 51 GiB free, so 51 GiB free
        // is rejected.
        return needed + SafetyMargin > drive.FreeBytes
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Not enough space on '{drive.RootPath}': {needed} bytes to move, {drive.FreeBytes} bytes free.")
            : null;
    }
}
