using ZalviRel.Core.Catalog;
using ZalviRel.Core.Media.Checks;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Media.Sources;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;

namespace ZalviRel.Media.Maintenance;

/// <summary>
/// Reads every byte of a shooting to prove the copies are still there, which is the one thing a copy is
/// for. Hashing reads the file front to back, so a file whose content changed shows up as a mismatch.
/// The hash recorded when the file was catalogued is the reference, not a freshly computed one.
/// 
/// This runs when someone asks, and reports as it goes. A report is written for the shooting
/// afterwards; writing it is best-effort: failing to write a report is not a failure of the check.
/// </summary>
public sealed partial class ShootingCheckService
{
    private readonly IAssetRepository assets;
    private readonly IShootingRepository shootings;
    private readonly ISettingsRepository settings;
    private readonly IArchiveDriveScanner archiveDrives;
    private readonly IContentHasher hasher;
    private readonly ILogger<ShootingCheckService> logger;

    public ShootingCheckService(IAssetRepository assets,
                                IShootingRepository shootings,
                                ISettingsRepository settings,
                                IArchiveDriveScanner archiveDrives,
                                IContentHasher hasher,
                                ILogger<ShootingCheckService> logger)
    {
        this.assets = assets;
        this.shootings = shootings;
        this.settings = settings;
        this.archiveDrives = archiveDrives;
        this.hasher = hasher;
        this.logger = logger;
    }

    /// <summary>
    /// Checks every copy of a shooting against the hash it was catalogued under.
    /// </summary>
    public async Task<ShootingCheckResult> CheckAsync(Guid shootingId,
                                                      IProgress<ShootingCheckProgress>? progress = null,
                                                      CancellationToken cancellationToken = default)
    {
        var catalog = await assets.QueryAsync(new AssetQuery { ShootingId = shootingId, ExcludeDiscarded = true }, cancellationToken);

        var wanted = new List<(string RelativePath, string Hash, Asset Asset)>();

        foreach (var asset in catalog)
        {
            if (asset.RelativePath is { } relative)
            {
                wanted.Add((relative, asset.ContentHash, asset));
            }

            if (asset.EditedRelativePath is { } edited && asset.EditedContentHash is { } editedHash)
            {
                wanted.Add((edited, editedHash, asset));
            }
        }

        var mismatched = new List<string>();
        var missing = new List<string>();

        // Entries whose expected file is not on its location root are collected rather than reported
        // at once: the asset may have been moved while the check ran, and that one question is asked
        // once over everything this turned up, rather than once per file.
        var absent = new List<(string RelativePath, Asset Asset)>();
        var unreachable = 0;
        var verified = 0;
        var cancelled = false;

        try
        {
            foreach (var (relativePath, expected, asset) in wanted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new ShootingCheckProgress(verified + mismatched.Count + absent.Count + unreachable, wanted.Count, Path.GetFileName(relativePath)));

                if (await SourceRoots.ResolveAsync(settings, archiveDrives, asset.StorageLocation, asset.ArchiveTargetId, asset.RelativePath, cancellationToken) is not { } source)
                {
                    unreachable++;
                    continue;
                }

                var file = Path.Combine(source, relativePath.Replace('/', Path.DirectorySeparatorChar));

                if (!File.Exists(file))
                {
                    absent.Add((relativePath, asset));
                    continue;
                }

                try
                {
                    if (string.Equals(await hasher.ComputeHashAsync(file, null, cancellationToken), expected, StringComparison.Ordinal))
                        verified++;
                    else
                        mismatched.Add(relativePath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LogUnreadable(relativePath, exception);
                    unreachable++;
                }
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }

        if (absent.Count > 0)
        {
            var present = (await assets.GetByIdsAsync(absent.Select(entry => entry.Asset.Id).Distinct().ToList(), CancellationToken.None)).ToDictionary(asset => asset.Id);

            foreach (var (relativePath, asset) in absent)
            {
                if (MovedSince(asset, present.GetValueOrDefault(asset.Id)))
                    unreachable++;
                else
                    missing.Add(relativePath);
            }
        }

        var result = new ShootingCheckResult(verified, mismatched, missing, unreachable, cancelled);

        progress?.Report(new ShootingCheckProgress(wanted.Count, wanted.Count, null));
        LogChecked(verified, mismatched.Count, missing.Count, unreachable);

        await WriteReportAsync(shootingId, catalog, result, CancellationToken.None);

        return result;
    }

    /// <summary>
    /// True when the asset has been moved since it was enumerated, or can no longer be read back by
    /// id: absence is re-asked against the current columns before it is reported as missing.
    /// </summary>
    private static bool MovedSince(Asset asset, Asset? current) => current is null || current.StorageLocation != asset.StorageLocation || !string.Equals(current.RelativePath, asset.RelativePath, StringComparison.Ordinal);

    private static void Append(StringBuilder report, string heading, IReadOnlyList<string> names)
    {
        if (names.Count is 0)
            return;

        report.AppendLine(CultureInfo.InvariantCulture, $"{heading} ({names.Count}):");

        foreach (var name in names)
            report.AppendLine(CultureInfo.InvariantCulture, $"  {name}");

        report.AppendLine();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Shooting check: {Checked} intact, {Mismatched} changed, {Missing} missing, {Unreachable} not readable.")]
    partial void LogChecked(int @checked, int mismatched, int missing, int unreachable);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read {RelativePath} to check it.")]
    partial void LogUnreadable(string relativePath, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not write the check report for {Title}.")]
    partial void LogReportNotWritten(string title, Exception exception);
}
