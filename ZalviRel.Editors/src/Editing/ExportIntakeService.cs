using System.Globalization;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Media;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Settings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Editing;

public sealed class ExportIntakeService : IExportIntakeService
{
    private readonly IShootingRepository _shootings;
    private readonly IAssetRepository _assets;
    private readonly IAssetLocationRepository _locations;
    private readonly ISettingsRepository _settings;
    private readonly IContentHasher _hasher;
    private readonly IThumbnailService _thumbnails;
    private readonly ILogger<ExportIntakeService> _logger;

    public ExportIntakeService(IShootingRepository shootings, IAssetRepository assets,
        IAssetLocationRepository locations, ISettingsRepository settings, IContentHasher hasher,
        IThumbnailService thumbnails, ILogger<ExportIntakeService> logger)
    {
        _shootings = shootings;
        _assets = assets;
        _locations = locations;
        _settings = settings;
        _hasher = hasher;
        _thumbnails = thumbnails;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ExportShootingOption>> ListShootingsAsync(CancellationToken cancellationToken = default)
    {
        var shootings = await _shootings.GetAllAsync(cancellationToken);

        // Shootings without a production date sort last, because DateTime.MinValue is the oldest
        // possible value. Shootings with the same date are ordered by title, ignoring case.
        return shootings
            .OrderByDescending(shooting => shooting.ProductionDate ?? DateTime.MinValue)
            .ThenBy(shooting => shooting.Title, StringComparer.OrdinalIgnoreCase)
            .Select(shooting => new ExportShootingOption(shooting.Id, Label(shooting)))
            .ToList();
    }

    public async Task<ExportIntakeResult> AcceptExportAsync(Guid shootingId, string originalName, string uploadedFileName,
        Stream content, CancellationToken cancellationToken = default)
        => await AttachAsync(await _shootings.GetByIdAsync(shootingId, cancellationToken), originalName,
            uploadedFileName, content, cancellationToken);

    public async Task<ExportIntakeResult> AcceptForAssetAsync(Guid assetId, string fileName,
        Stream content, CancellationToken cancellationToken = default)
    {
        if (!IsPlainFileName(fileName))
            return new ExportIntakeResult(ExportIntakeOutcome.InvalidFileName);

        var requested = await _assets.GetByIdAsync(assetId, cancellationToken);
        if (requested is null)
            return new ExportIntakeResult(ExportIntakeOutcome.NoMatchingOriginal);

        // The asset is looked up again among its shooting's assets, because the reuse check below
        // compares it against the other assets of that shooting.
        var shootingAssets = await _assets.GetByShootingIdAsync(requested.ShootingId, cancellationToken);
        var asset = shootingAssets.FirstOrDefault(candidate => candidate.Id == assetId);

        // Video and audio carry no edit state, so an upload aimed at one of them is reported as
        // having no matching original.
        if (asset is null || asset is Video or Audio)
            return new ExportIntakeResult(ExportIntakeOutcome.NoMatchingOriginal);

        var outputFolder = _settings.Current.CaptureOne.OutputFolder;

        // An edited path is reused unless another asset of the shooting already holds it.
        // Exports already attached to this asset stay candidates, so replacing them still works.
        var editedPath = ExportIntakeViability.FindReusableEditedPath(asset.EditedRelativePath,
            candidate => shootingAssets.Any(other =>
                other.Id != asset.Id
                && string.Equals(other.EditedRelativePath, outputFolder + candidate, StringComparison.OrdinalIgnoreCase)));

        // Here the upload may be written to a reused edited path. Any other asset whose file name
        // equals the uploaded name takes on the same edit state.
        return await AttachAsync(asset, fileName, editedPath, candidate => string.Equals(candidate.FileName, fileName, StringComparison.OrdinalIgnoreCase),
            content, cancellationToken);
    }

    /// <summary>Attaches an export to an asset of the shooting that matching metadata resolved to.</summary>
    private async Task<ExportIntakeResult> AttachAsync(Shooting? shooting, string originalName,
        string uploadedFileName, Stream content, CancellationToken cancellationToken)
    {
        if (!IsPlainFileName(uploadedFileName))
            return new ExportIntakeResult(ExportIntakeOutcome.InvalidFileName);

        // A shooting that cannot be found becomes an empty asset list, which leads to
        // NoMatchingOriginal instead of a null failure.
        var shootingAssets = shooting is null
            ? (IReadOnlyList<Asset>)[]
            : await _assets.GetByShootingIdAsync(shooting.Id, cancellationToken);

        // Edits are made on the file in front of the editor, and that file may have been
        // refused as the original or be the second of a share — so an export has to be
        // matched to any asset it edits, not only a qualifying one. Video and audio carry
        // no edit state; an export of their name is simply not one of theirs.
        var asset = shootingAssets.FirstOrDefault(candidate =>
            candidate is not (Video or Audio) && string.Equals(candidate.FileName, originalName, StringComparison.OrdinalIgnoreCase));

        if (asset is null)
            return new ExportIntakeResult(ExportIntakeOutcome.NoMatchingOriginal);

        // The written path is the bare uploaded name. No sibling is ever updated on this route.
        return await AttachAsync(asset, uploadedFileName, uploadedFileName, _ => false, content, cancellationToken);
    }

    private async Task<ExportIntakeResult> AttachAsync(Asset asset, string uploadedFileName, string writtenPath,
        Func<Asset, bool> sharesWritableFile, Stream content, CancellationToken cancellationToken)
    {
        var shooting = await _shootings.GetByIdAsync(asset.ShootingId, cancellationToken);
        var location = (await _locations.GetByAssetIdAsync(asset.Id, cancellationToken)).FirstOrDefault();

        // Without its shooting or a stored location the original was never handled here.
        if (shooting is null || location is null)
            return new ExportIntakeResult(ExportIntakeOutcome.OriginalNotHandled);

        // A single export cannot stand in for an asset made of several parts.
        if (AssetPartResolver.TotalParts(asset) > 1)
            return new ExportIntakeResult(ExportIntakeOutcome.MultiPartAsset);

        // The shooting's assets are read again here because this overload is also reached from
        // AcceptForAssetAsync, and the sibling pass below needs them.
        var shootingAssets = await _assets.GetByShootingIdAsync(asset.ShootingId, cancellationToken);

        var placement = ImportPlacement.Create(shooting, asset, _settings.Current);
        var sessionFolder = placement.GetFolder(null, uploadedFileName);
        var currentPath = Path.Combine(sessionFolder, Path.GetFileName(location.FilePath));

        // If the original is not at its expected session path, it is only searched for elsewhere
        // in a macOS ingest folder. Anywhere else, a missing original means it was never handled
        // here.
        if (!File.Exists(currentPath))
        {
            if (!OperatingSystem.IsMacOS() || !MacOsStorageFolders.IsIngestFolder(sessionFolder))
                return new ExportIntakeResult(ExportIntakeOutcome.OriginalNotHandled);

            try { currentPath = MacOsStorageFolders.LocateRelative(sessionFolder, Path.GetFileName(location.FilePath)); }
            catch (IOException) { return new ExportIntakeResult(ExportIntakeOutcome.OriginalNotHandled); }
        }

        var destination = placement.GetFolder(null, writtenPath);
        Directory.CreateDirectory(destination);
        var finalPath = Path.Combine(destination, uploadedFileName);
        // The staging name starts with a dot and carries a GUID, so concurrent uploads never
        // collide and the watcher's export-extension rule ignores the partial file.
        var stagingPath = Path.Combine(destination, $".{uploadedFileName}.incoming_{Guid.NewGuid():N}");
        var replacesExport = File.Exists(finalPath);

        try
        {
            // CreateNew fails rather than overwriting if the staging name somehow already exists.
            await using (var output = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await content.CopyToAsync(output, cancellationToken);

            // The final name is only replaced once the copy has completed, so a half-written
            // export never sits at the final path.
            await MoveOntoAsync(stagingPath, finalPath, cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exports of {Path} could not be fixed", currentPath);
            // Only the staging file is removed on failure. An export already at the final path is
            // left as it was.
            if (File.Exists(stagingPath)) File.Delete(stagingPath);
            return new ExportIntakeResult(ExportIntakeOutcome.Failed);
        }

        // The fingerprint is taken from the stored export, so the asset's hash and size describe
        // the edited file from now on.
        var fingerprint = await _hasher.GetFingerprintAsync(finalPath, cancellationToken);

        asset.TotalSizeInBytes = fingerprint.SizeInBytes;
        asset.ContentHash = fingerprint.ContentHash;
        asset.HasEditedVersion = true;
        asset.EditInformation = EditInformation.CaptureOne;
        // The edited path is stored relative to the session folder. For example, destination
        // Output gives Output/name.jpg.
        asset.EditedRelativePath = Path.GetRelativePath(sessionFolder, finalPath);
        // The export is assumed to carry any rotation already, so stored rotation is reset to
        // avoid turning it twice.
        asset.Rotation = Rotation.None;
        asset.RotationAngle = 0;
        asset.PreviewPath = null;
        asset.ThumbnailPath = null;

        // A replaced export is a different file: previews generated from the old one are
        // dropped with it.
        GeneratedAssetFiles.Remove(finalPath, _thumbnails.GetThumbnailPath(asset.Id),
            _thumbnails.GetSpriteSheetPath(asset.Id, shooting.ProductionDate ?? shooting.CreatedOn));

        foreach (var sibling in shootingAssets)
        {
            if (sibling.Id == asset.Id || !sharesWritableFile(sibling)) continue;

            sibling.HasEditedVersion = true;
            sibling.EditInformation = EditInformation.CaptureOne;
            sibling.EditedRelativePath = asset.EditedRelativePath;
            sibling.Rotation = Rotation.None;
            sibling.RotationAngle = 0;
            sibling.PreviewPath = null;
            sibling.ThumbnailPath = null;
            GeneratedAssetFiles.Remove(finalPath, _thumbnails.GetThumbnailPath(sibling.Id),
                _thumbnails.GetSpriteSheetPath(sibling.Id, shooting.ProductionDate ?? shooting.CreatedOn));
        }

        asset.Metadata.UsedForMailing = false;

        try
        {
            await _assets.ModifyAsync(asset, cancellationToken);
            foreach (var sibling in shootingAssets.Where(other => other.Id != asset.Id && sharesWritableFile(other)))
                await _assets.ModifyAsync(sibling, cancellationToken);
        }
        catch (Exception exception)
        {
            // The database update failed, so a newly written export is removed again. Otherwise
            // the file would be on disk with no asset pointing to it. A replaced export is kept,
            // because the stored asset may still point to it.
            if (!replacesExport) File.Delete(finalPath);
            _logger.LogError(exception, "Updating {FileName} after its export was fixed", asset.FileName);
            return new ExportIntakeResult(ExportIntakeOutcome.Failed);
        }

        _logger.LogInformation("Export fixed {Path} in {Context} {Name}", uploadedFileName,
            shooting.ArchiveState == ArchiveState.Active ? "shooting" : "archive", shooting.Title);

        return new ExportIntakeResult(ExportIntakeOutcome.Accepted, asset);
    }

    /// <summary>
    /// A single bare file name. The value is used directly as <c>sessionFolder/…</c> and as the
    /// base of the exports folder, so a separator, a rooted path or a <c>..</c> would bypass the
    /// session folder entirely.
    /// </summary>
    private static bool IsPlainFileName(string fileName)
        => Path.GetFileNameWithoutExtension(fileName).Length > 0
            && !fileName.StartsWith('.')
            && fileName.IndexOfAny([.. Path.GetInvalidFileNameChars(), '/', '\\', ':']) < 0;

    /// <summary>
    /// Moves the staged export onto its final position. Two exports for the same original are
    /// allowed through the editing API at the same time, and they may land on the same name.
    /// </summary>
    private static async Task MoveOntoAsync(string from, string to, CancellationToken cancellationToken)
    {
        // When two uploads land on the same name, the move can fail while the other upload holds
        // the target. It is retried up to 10 times at 50 ms intervals, about 0.5 s in total, and
        // only while the target exists.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (IOException) when (File.Exists(to))
            {
                await Task.Delay(50, cancellationToken);
            }
        }

        // This final attempt lets the last error reach the caller's catch.
        File.Move(from, to, overwrite: true);
    }

    private static string Label(Shooting shooting)
    {
        var clientName = shooting.Client?.Name ?? shooting.Project?.Client?.Name;
        // A client name taken from the shooting wins over one taken from the project. For example,
        // Client — Title (2024-05-01), or Title alone when there is no client name.
        var prefix = string.IsNullOrWhiteSpace(clientName) ? shooting.Title : $"{clientName} — {shooting.Title}";
        return shooting.ProductionDate is { } date
            ? $"{prefix} ({date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})"
            : prefix;
    }
}
