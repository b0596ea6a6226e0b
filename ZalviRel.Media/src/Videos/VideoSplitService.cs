/*
 * Splits a stored video asset into new files, one per requested segment, without re-encoding.
 * SplitAsync finds the source file on disk and probes it once. For each segment it snaps the
 * bounds to keyframes and passes the work to CutSegmentAsync, which cuts to a temporary name,
 * hashes the result, renames it to a unique final name, then records a new Video asset, a
 * thumbnail and a Split derivation. Per-segment problems become Failed items instead of
 * exceptions. After the loop, the requested retention is applied to the source based on how many
 * takes were created.
 */
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Media.Sources;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ZalviRel.Media.Videos;

/// <summary>
/// Cuts a source video into new lossless files along chosen segments.
/// </summary>
public sealed partial class VideoSplitService(
    IAssetRepository assets,
    IAssetMarkRepository marks,
    IAssetDerivationRepository derivations,
    ISettingsRepository settings,
    IContentHasher hasher,
    IVideoProbeService probe,
    ICaptureMetadataExtractor captureMetadata,
    IThumbnailService thumbnails,
    IArchiveDriveScanner archiveDrives,
    ILogger<VideoSplitService> logger)
    : IVideoSplitService
{
    // The copy-mode cut lives in VideoSplitter; the internal constructor can swap it out.
    private readonly Func<string, string, double, double, string, CancellationToken, Task<bool>> _cut =
        VideoSplitter.TryCutAsync;

    /// <summary>
    /// Lets code inside the assembly supply another cut function with the same signature (ffmpeg
    /// path, source path, start, duration, output path, token) in place of
    /// VideoSplitter.TryCutAsync. Every other dependency is passed on unchanged to the primary
    /// constructor.
    /// </summary>
    internal VideoSplitService(
        IAssetRepository assets,
        IAssetMarkRepository marks,
        IAssetDerivationRepository derivations,
        ISettingsRepository settings,
        IContentHasher hasher,
        IVideoProbeService probe,
        ICaptureMetadataExtractor captureMetadata,
        IThumbnailService thumbnails,
        IArchiveDriveScanner archiveDrives,
        ILogger<VideoSplitService> logger,
        Func<string, string, double, double, string, CancellationToken, Task<bool>> cut)
        : this(assets, marks, derivations, settings, hasher, probe, captureMetadata, thumbnails, archiveDrives, logger)
    {
        _cut = cut;
    }

    /// <summary>
    /// Returns one item per segment, in input order, whenever it returns normally. An exception
    /// other than an IO or access error ends the whole split, and source retention is then left
    /// untouched.
    /// </summary>
    public async Task<VideoSplitResult> SplitAsync(Guid sourceAssetId,
        IReadOnlyList<SplitSegment> segments,
        AssetRetention sourceRetention = AssetRetention.Archived,
        IProgress<VideoSplitProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // An empty list is a caller error and throws rather than producing an empty result.
        if (segments.Count == 0)
        {
            throw new ArgumentException("At least one segment is required.", nameof(segments));
        }

        var source = await assets.GetByIdAsync(sourceAssetId, cancellationToken);
        // A non-video asset or one without a relative path cannot be located, so every segment is
        // reported as failed and nothing is cut or changed.
        if (source is not Video || source.RelativePath is null)
        {
            return Unavailable(segments);
        }
        var sourceRoot = await ResolveRootAsync(source, cancellationToken);
        if (sourceRoot is null)
        {
            return Unavailable(segments);
        }
        var sourcePath = Path.Combine(sourceRoot, source.RelativePath);
        if (!File.Exists(sourcePath))
        {
            return Unavailable(segments);
        }

        // The probe runs once and its keyframe data is reused to snap every segment.
        var videoProbe = await probe.ProbeAsync(sourcePath, cancellationToken);
        if (videoProbe is null)
        {
            return Unavailable(segments);
        }
        var ffmpegPath = await FfmpegTools.ResolveFfmpegPathAsync(settings, cancellationToken);
        // Takes are written next to the source, so their relative paths can later be computed
        // against the same root.
        var targetFolder = Path.GetDirectoryName(sourcePath)!;

        var items = new List<VideoSplitItemResult>(segments.Count);
        var created = 0;
        for (var index = 0; index < segments.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var segment = segments[index];
            // The snapped values, not the requested ones, are what get cut, stored on the item and
            // recorded in the derivation.
            var snappedIn = videoProbe.SnapToKeyframe(segment.InSeconds, KeyframeSnap.Floor);
            var snappedOut = videoProbe.SnapToKeyframe(segment.OutSeconds, KeyframeSnap.Ceil);
            // Progress is reported before and after each segment. With three segments this gives
            // 0/3, 1/3, 1/3, 2/3, 2/3, 3/3. A segment that fails the length check skips its
            // after-report, and the next segment's before-report stands in for it.
            progress?.Report(new VideoSplitProgress(index, segments.Count, null));

            // Equal or inverted snapped bounds fail this segment without calling the cut function,
            // and the loop moves on to the next one.
            if (snappedOut <= snappedIn)
            {
                items.Add(Failed(segment, snappedIn, snappedOut,
                    "The selection is shorter than one keyframe interval."));
                continue;
            }

            try
            {
                var itemResult = await CutSegmentAsync(source, sourceRoot, sourcePath, targetFolder,
                    ffmpegPath, segment, index, snappedIn, snappedOut, cancellationToken);
                items.Add(itemResult);
                if (itemResult.Status is VideoSplitStatus.Created)
                {
                    created++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                items.Add(Failed(segment, snappedIn, snappedOut, exception.Message));
            }
            progress?.Report(new VideoSplitProgress(index + 1, segments.Count, null));
        }

        var appliedRetention = AssetRetention.Keep;
        // The source is only deleted once every take is safely on disk; a partial failure keeps it
        // so the footage the failed takes covered survives.
        var allCut = created == segments.Count;
        // Retention changes only when at least one take was created. Archived or other non-Keep
        // values apply even after a partial failure, but Discarded needs every segment cut, so with 2
        // of 3 takes made the source stays Keep.
        if (created > 0 && sourceRetention != AssetRetention.Keep
            && (sourceRetention is not AssetRetention.Discarded || allCut))
        {
            // Retention is stored before the delete. If the delete then fails, it is only logged,
            // and the asset still reads as Discarded.
            await marks.SetRetentionAsync(source.Id, sourceRetention, cancellationToken);
            appliedRetention = sourceRetention;
            if (sourceRetention is AssetRetention.Discarded)
            {
                TryDelete(sourcePath);
            }
        }
        else if (created > 0 && sourceRetention is AssetRetention.Discarded)
        {
            LogSourceKept(source.Id, created, segments.Count);
        }

        return new VideoSplitResult
        {
            Items = items,
            SourceRetention = appliedRetention,
        };
    }

    /// <summary>
    /// Resolves the source in the same way as SplitAsync, but every unavailable case collapses to
    /// null instead of failed items.
    /// </summary>
    public async Task<VideoProbe?> ProbeAsync(Guid sourceAssetId, CancellationToken cancellationToken = default)
    {
        var source = await assets.GetByIdAsync(sourceAssetId, cancellationToken);
        if (source is not Video || source.RelativePath is null)
        {
            return null;
        }
        var root = await ResolveRootAsync(source, cancellationToken);
        if (root is null)
        {
            return null;
        }
        var path = Path.Combine(root, source.RelativePath);
        return File.Exists(path) ? await probe.ProbeAsync(path, cancellationToken) : null;
    }

    /// <summary>
    /// Cuts one segment into a new file, hashes and records it, then links it to the source.
    /// </summary>
    private async Task<VideoSplitItemResult> CutSegmentAsync(Asset source, string sourceRoot, string sourcePath,
        string targetFolder, string? ffmpegPath, SplitSegment segment, int index, double snappedIn, double snappedOut,
        CancellationToken cancellationToken)
    {
        var extension = source.FileExtension;
        // An unnamed segment gets a one-based default label, so the first unnamed take of "Clip"
        // gets the stem "Clip - Take 1" before sanitising.
        var label = string.IsNullOrWhiteSpace(segment.Name) ? $"Take {index + 1}" : segment.Name;
        var stem = LibraryPathBuilder.SanitizeSegment(source.FileName + " - " + label);

        // Cut to a temporary name first: ffmpeg writes progressively, and nothing must ever
        // pick up a half-written file under its final name.
        var tempPath = Path.Combine(targetFolder, $"~split-{Guid.NewGuid():N}{extension}");
        string finalPath;
        string contentHash;
        CaptureMetadata metadata;
        try
        {
            // The cut receives a start and a length rather than two bounds, so snapped bounds of 2
            // and 6 seconds become start 2, duration 4. A false result removes any partial temp
            // file and fails only this segment.
            if (!await _cut(ffmpegPath!, sourcePath, snappedIn, snappedOut - snappedIn, tempPath, cancellationToken))
            {
                TryDelete(tempPath);
                return Failed(segment, snappedIn, snappedOut, "ffmpeg could not cut the segment.");
            }

            // The hash is taken from the temp file before the rename, so the stored hash describes
            // exactly the bytes that were moved.
            contentHash = await hasher.ComputeHashAsync(tempPath, cancellationToken: cancellationToken);
            // Unique against the files already in the target folder.
            var fileName = LibraryPathBuilder.MakeUniqueFileName(stem + extension,
                candidate => File.Exists(Path.Combine(targetFolder, candidate)));
            finalPath = Path.Combine(targetFolder, fileName);
            // File.Move with two arguments throws an IOException if the target name appeared after
            // the uniqueness check. The catch below then cleans up the temp file.
            File.Move(tempPath, finalPath);
        }
        catch
        {
            // Any failure during the cut, hash or rename removes the temp file and rethrows, so
            // SplitAsync decides whether it becomes a Failed item.
            TryDelete(tempPath);
            throw;
        }

        // The path is stored relative to the source's root, with forward slashes whatever the
        // platform separator.
        var relativePath = Path.GetRelativePath(sourceRoot, finalPath).Replace('\\', '/');
        // Metadata is read from the final file, so it describes the take itself and not the
        // source.
        metadata = await captureMetadata.ExtractAsync(finalPath, AssetMediaType.Video, cancellationToken);
        // The take copies shooting, storage location and archive target from the source, so
        // ResolveRootAsync finds it under the same root. It starts at Keep whatever retention the
        // source receives.
        var subclip = new Video
        {
            ContentHash = contentHash,
            FileName = Path.GetFileNameWithoutExtension(finalPath),
            FileExtension = extension,
            RelativePath = relativePath,
            ShootingId = source.ShootingId,
            StorageLocation = source.StorageLocation,
            ArchiveTargetId = source.ArchiveTargetId,
            Retention = AssetRetention.Keep,
            Duration = TimeSpan.FromSeconds(snappedOut - snappedIn),
            VideoCodec = metadata.VideoCodec,
            FrameRate = metadata.FrameRate,
        };
        // Duration was already set from the snapped span, so the metadata duration is only used
        // where that span is zero.
        ApplyCaptureMetadata(subclip, metadata);
        await assets.AddAsync(subclip, cancellationToken);
        try
        {
            await thumbnails.GenerateAsync(finalPath, AssetMediaType.Video, contentHash, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A missing thumbnail must not fail the take.
        }
        // The derivation stores the snapped bounds, so it matches the seconds passed to the cut.
        await derivations.AddAsync(new AssetDerivation
        {
            SourceAssetId = source.Id,
            DerivedAssetId = subclip.Id,
            Kind = DerivationKind.Split,
            SourceInSeconds = snappedIn,
            SourceOutSeconds = snappedOut,
        }, cancellationToken);

        return new VideoSplitItemResult
        {
            Segment = segment,
            Status = VideoSplitStatus.Created,
            SnappedInSeconds = snappedIn,
            SnappedOutSeconds = snappedOut,
            DerivedAssetId = subclip.Id,
        };
    }

    /// <summary>
    /// Resolves the folder that the asset's relative path is combined with, from its storage
    /// location, archive target and relative path. Null means no usable root.
    /// </summary>
    private Task<string?> ResolveRootAsync(Asset asset, CancellationToken cancellationToken) =>
        SourceRoots.ResolveAsync(settings, archiveDrives, asset.StorageLocation, asset.ArchiveTargetId, asset.RelativePath, cancellationToken);

    /// <summary>
    /// Carries the capture-time metadata read from the new file onto the asset.
    /// </summary>
    private static void ApplyCaptureMetadata(Asset asset, CaptureMetadata metadata)
    {
        asset.CameraMake = metadata.CameraMake;
        asset.CameraModel = metadata.CameraModel;
        asset.LensModel = metadata.LensModel;
        asset.FocalLengthMm = metadata.FocalLengthMm;
        asset.Aperture = metadata.Aperture;
        asset.Iso = metadata.Iso;
        asset.ExposureTimeSeconds = metadata.ExposureTimeSeconds;
        asset.DateTaken = metadata.DateTaken;
        asset.FlashFired = metadata.FlashFired;
        asset.WhiteBalance = metadata.WhiteBalance;
        asset.ColorSpace = metadata.ColorSpace;
        asset.GpsLatitude = metadata.GpsLatitude;
        asset.GpsLongitude = metadata.GpsLongitude;
        // Resolution changes only when both width and height are present, so a half-known size
        // never replaces the existing one.
        if (metadata.PixelWidth is { } width && metadata.PixelHeight is { } height)
        {
            asset.ResolutionWidth = width;
            asset.ResolutionHeight = height;
        }
        // Duration is filled in only when the asset has none yet.
        if (asset is Video video && video.Duration == TimeSpan.Zero && metadata.Duration is { } duration)
        {
            video.Duration = duration;
        }
    }

    /// <summary>
    /// No probe has run at this point, so each failed item reports the requested bounds as its
    /// snapped bounds.
    /// </summary>
    private static VideoSplitResult Unavailable(IReadOnlyList<SplitSegment> segments) => new()
    {
        SourceUnavailable = true,
        SourceRetention = AssetRetention.Keep,
        Items = segments.Select(segment => Failed(segment, segment.InSeconds, segment.OutSeconds,
            "The source video is unavailable.")).ToList(),
    };

    private static VideoSplitItemResult Failed(SplitSegment segment, double snappedIn, double snappedOut,
        string message) => new()
        {
            Segment = segment,
            Status = VideoSplitStatus.Failed,
            SnappedInSeconds = snappedIn,
            SnappedOutSeconds = snappedOut,
            ErrorMessage = message,
        };

    /// <summary>
    /// Used for temp files and for a discarded source. IO and access errors are logged rather than
    /// thrown, so a leftover file never fails the split.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogDeleteFailed(path, exception);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Keeping video {AssetId} because only {Created} of {Requested} takes were cut; discarding it would have destroyed the footage the failed takes covered.")]
    private partial void LogSourceKept(Guid assetId, int created, int requested);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not delete '{Path}' during split.")]
    private partial void LogDeleteFailed(string path, Exception exception);
}
