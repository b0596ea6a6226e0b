using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Work;

namespace ZalviRel.Ingest.Maintenance;

/// <summary>
/// Brings photographs recorded before capture metadata was read up to it, a page
/// of the catalogue at a time.
/// </summary>
public sealed class CaptureMetadataBackfillService(
    IAssetRepository assets,
    IAssetAnalysisRepository analyses,
    ISettingsRepository settings,
    ICaptureMetadataExtractor extractor,
    IBackgroundActivity? activity = null) : ICaptureMetadataBackfillService
{
    /// <summary>
    /// Each page is one repository read of up to 200 assets, and progress is reported once per
    /// page.
    /// </summary>
    private const int PageSize = 200;

    public async Task<int> BackfillAsync(CancellationToken cancellationToken = default)
    {
        // Returning early when nothing is missing means no background job is ever started for an
        // empty catch-up.
        var candidates = await analyses.GetIdsWithoutCaptureMetadataAsync(cancellationToken);
        if (candidates.Count == 0)
            return 0;

        // With no activity tracker the job id is Guid.Empty, and the progress and finish calls are
        // skipped.
        var job = activity?.Start(BackgroundJobKind.MetadataBackfill, string.Empty) ?? Guid.Empty;
        try
        {
            return await BackfillAsync(candidates, job, cancellationToken);
        }
        finally
        {
            // Runs even on cancellation or failure, so the job is never left showing as running.
            activity?.Finish(job);
        }
    }

    private async Task<int> BackfillAsync(
        IReadOnlyList<Guid> candidateIds,
        Guid job,
        CancellationToken cancellationToken)
    {
        var roots = await settings.GetLibraryRootsAsync(cancellationToken);
        var recorded = 0;

        // Ids are paged from the list read up front, so photographs recorded during the run wait
        // for the next pass.
        for (var offset = 0; offset < candidateIds.Count; offset += PageSize)
        {
            // A page can come back with fewer assets than ids asked for, and missing ones are
            // simply skipped.
            var page = await assets.GetByIdsAsync(
                candidateIds.Skip(offset).Take(PageSize).ToArray(), cancellationToken);

            foreach (var asset in page)
            {
                CaptureMetadata? metadata = null;
                try
                {
                    // A file that is not here is not read: the extractor would answer it with
                    // empty metadata, which would end the asset's candidacy.
                    if (asset.RelativePath is not null && LibraryRoots.Combine(roots, asset.RelativePath) is var path && File.Exists(path))
                        metadata = await extractor.ExtractAsync(path, AssetKind.Of(asset), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed on, while any other extraction error only skips that
                    // one photograph.
                    throw;
                }
                catch
                {
                    // A broken original is not worth interrupting the catch-up
                    // for; the next pass tries again once the file is back.
                }

                // A null result is never saved, so the asset stays a candidate for the next pass.
                if (metadata is null)
                    continue;

                await analyses.SetCaptureMetadataAsync(asset.Id, metadata, cancellationToken);
                recorded++;
            }

            // Progress is capped at the total count, so 450 ids report 200/450, 400/450, then
            // 450/450.
            activity?.Report(job, Math.Min(offset + PageSize, candidateIds.Count), candidateIds.Count);
        }

        return recorded;
    }
}
