using System.Diagnostics;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Diagnostics.SelfTests;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Diagnostics.SelfTests;

/// <summary>
/// Runs a complete ZalviRel workflow against the current catalog and reports its
/// timings.
/// <para>Each phase — environment, client and shooting, import, deduplication,
/// thumbnails, metadata, platform, storage round trip, backup, catalog dump,
/// cleanup — becomes one measured report line.</para>
/// <para>The client and the shooting both carry "__selftest__"; leftovers of an
/// earlier run are found by that prefix and removed before the run starts, and
/// everything the run created is removed at its end.</para>
/// </summary>
/// <param name="clients">The catalog's clients.</param>
/// <param name="shootings">The catalog's shootings.</param>
/// <param name="assets">The catalog's asset index.</param>
/// <param name="hashIndex">The asset index, looked up by content hash.</param>
/// <param name="settings">The effective configuration — FFmpeg path, library root.</param>
/// <param name="ingest">The ingest pipeline under test.</param>
/// <param name="thumbnails">The renditions under test.</param>
/// <param name="transfers">The upload, and removal from the bucket.</param>
/// <param name="storage">Configuration, raw listing and uploads.</param>
/// <param name="signer">Signing the URLs the downloads go over.</param>
/// <param name="hasher">Re-reading a stored file to compare it against its catalog entry.</param>
/// <param name="probe">A bare client for talking to the bucket directly.</param>
/// <param name="logger">Logging.</param>
public sealed partial class SelfTestService(
    IClientRepository clients,
    IShootingRepository shootings,
    IAssetRepository assets,
    IAssetHashRepository hashIndex,
    ISettingsRepository settings,
    IIngestService ingest,
    IThumbnailService thumbnails,
    IShootingTransferService transfers,
    IRemoteStorage storage,
    IObjectSigner signer,
    IContentHasher hasher,
    SelfTestHttpClient probe,
    ILogger<SelfTestService> logger) : ISelfTestService
{
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes. The message divides twice by 1024, so 300,000,000 free
    /// bytes are shown as 286 MB.
    /// </summary>
    private const long RequiredFreeBytes = 512L * 1024 * 1024;

    /// <summary>
    /// How new the newest database dump in the bucket must be for the
    /// "Catalog backup" step to come out green. Dumps run daily; 36 hours leaves
    /// room for a run that is slow without being a silent gap.
    /// </summary>
    private static readonly TimeSpan MaxDumpAge = TimeSpan.FromHours(36);

    /// <summary>
    /// The largest object the backup check fetches back to re-hash. Every
    /// object above this is checked for presence only.
    /// </summary>
    private const long MaxCheckDownloadBytes = 256L * 1024 * 1024;

    /// <inheritdoc />
    public async Task<SelfTestReport> RunAsync(
        IProgress<SelfTestStep>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var steps = new List<SelfTestStep>();
        // Each line is stored and reported in the order the steps run, so the report and the
        // progress sink see the same sequence.
        SelfTestStep Record(SelfTestStep step)
        {
            steps.Add(step);
            progress?.Report(step);
            return step;
        }

        // Shared by all steps. Each step fills in what it created so that later steps and the
        // cleanup can find it.
        var state = new RunState();

        // Leftovers of an earlier run are cleared before anything else; problems
        // doing so are carried over into the cleanup step.
        IReadOnlyList<string> leftoverProblems = await ClearLeftoversAsync(cancellationToken);

        // Steps run in a fixed order and never stop the run. A step that depends on an earlier one
        // checks RunState and returns Skipped when the value it needs was never filled in.
        Record(await MeasureAsync(SelfTestStepKind.Environment, () => CheckEnvironmentAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Catalog, () => CreateCatalogEntriesAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Ingest, () => ImportSamplesAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Deduplication, () => CheckDeduplicationAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Media, () => CheckRenditionsAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Metadata, () => CheckMetadataAsync(state, cancellationToken)));
        Record(await MeasureAsync(SelfTestStepKind.Platform, () => CheckPlatformAsync(state, cancellationToken)));
        // The storage round trip and the catalog dump read no run state, so they run even when
        // every earlier step failed. Both are also public and can run alone.
        Record(await CheckStorageAsync(cancellationToken));
        Record(await MeasureAsync(SelfTestStepKind.BackupCheck, () => CheckBackupAsync(state, cancellationToken)));
        Record(await CheckCatalogDumpAsync(cancellationToken));
        // Cleanup gets CancellationToken.None so a cancelled run still removes what it created. A
        // cancellation inside an earlier step is caught by MeasureAsync and recorded as a failed
        // step, so the run always reaches this line.
        Record(await MeasureAsync(
            SelfTestStepKind.Cleanup,
            () => CleanUpAsync(state, leftoverProblems, CancellationToken.None)));

        return new SelfTestReport { Steps = steps };
    }

    /// <inheritdoc />
    public Task<SelfTestStep> CheckStorageAsync(CancellationToken cancellationToken = default) =>
        MeasureAsync(SelfTestStepKind.SignedUrl, () => CheckSignedUrlAsync(cancellationToken));

    /// <inheritdoc />
    public Task<SelfTestStep> CheckCatalogDumpAsync(CancellationToken cancellationToken = default) =>
        MeasureAsync(SelfTestStepKind.CatalogDump, () => ReadCatalogDumpAsync(cancellationToken));

    /// <summary>
    /// Runs one step, measures it, and turns a crash inside it into a failed step —
    /// the report still names every step and carries its time.
    /// </summary>
    /// <param name="kind">The step definition.</param>
    /// <param name="step">Its work; the returned line is what the report shows.</param>
    /// <returns>The measured report line.</returns>
    private async Task<SelfTestStep> MeasureAsync(
        SelfTestStepKind kind,
        Func<Task<StepOutcome>> step)
    {
        var stopwatch = Stopwatch.StartNew();

        // This catches every exception, OperationCanceledException included. A thrown step becomes
        // a Failed line with the exception message, and the run goes on to the next step.
        try
        {
            StepOutcome outcome = await step();
            stopwatch.Stop();

            return new SelfTestStep
            {
                Kind = kind,
                Status = outcome.Status,
                Message = outcome.Message,
                Duration = stopwatch.Elapsed,
                UncoveredExtensions = outcome.Uncovered,
            };
        }
        catch (Exception exception)
        {
            stopwatch.Stop();

            LogStepFailed(kind, exception);

            return new SelfTestStep
            {
                Kind = kind,
                Status = SelfTestStatus.Failed,
                Message = exception.Message,
                Duration = stopwatch.Elapsed,
            };
        }
    }

    /// <summary>The combined line one step settled on, together with what the samples could cover.</summary>
    /// <param name="Status">How the step turned out.</param>
    /// <param name="Message">What the step sees – one sentence.</param>
    /// <param name="Uncovered">The extensions the samples could not cover, if this is a rendition step.</param>
    private sealed record StepOutcome(
        SelfTestStatus Status,
        string Message,
        IReadOnlyList<string> Uncovered);

    /// <summary>What has to exist between the environment step and the cleanup.</summary>
    private sealed class RunState
    {
        /// <summary>Id of the test client, if it was created.</summary>
        public Guid? ClientId { get; set; }

        /// <summary>Id of the test shooting, if it was created.</summary>
        public Guid? ShootingId { get; set; }

        /// <summary>
        /// Ids of shootings other than <see cref="ShootingId"/> created by the
        /// import.
        /// </summary>
        public IReadOnlyList<Guid> SiblingShootingIds { get; set; } = [];

        /// <summary>Folder holding the extracted sample files, if it was created.</summary>
        public string? SampleFolder { get; set; }

        /// <summary>The scanned sample files.</summary>
        public IngestScanItem[] Samples { get; set; } = [];

        /// <summary>The probe file in the library folder, if it was written but could not be deleted.</summary>
        public string? ProbeFile { get; set; }

        /// <summary>The shooting pushed during the run, if one was.</summary>
        public Guid? PushedShootingId { get; set; }
    }

    /// <summary>
    /// Removes anything a previous run left behind: shootings and clients whose
    /// title starts with the tag, together with the shootings' remote data when a
    /// bucket is configured.
    /// </summary>
    private async Task<IReadOnlyList<string>> ClearLeftoversAsync(CancellationToken cancellationToken)
    {
        try
        {
            bool bucketConfigured = (await storage.GetSettingsAsync(cancellationToken)).IsConfigured;

            foreach (Shooting shooting in await shootings.GetAllAsync(cancellationToken))
            {
                // Any shooting whose title starts with the tag counts as a leftover and is
                // removed, so the tag has to stay reserved for this service. The comparison is
                // ordinal and case-sensitive.
                if (!shooting.Title.StartsWith(
                        "__selftest__",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                if (bucketConfigured)
                {
                    // The remote data is removed while the shooting is still in the catalog,
                    // before RemoveShootingAsync.
                    await transfers.RemoveRemoteAsync(shooting.Id, cancellationToken);
                }

                await RemoveShootingAsync(shooting.Id, cancellationToken);
            }

            // Clients are cleared after shootings, because leftover shootings may still refer to a
            // leftover client.
            foreach (Client client in await clients.GetAllAsync(cancellationToken))
            {
                if (client.Name.StartsWith(
                        "__selftest__",
                        StringComparison.Ordinal))
                {
                    await clients.PurgeAsync(client.Id, cancellationToken);
                }
            }

            // An empty list means nothing needs reporting.
            return [];
        }
        catch (Exception exception)
        {
            LogCleanupFailed(exception);
            // One exception ends the whole sweep. Whatever was not reached stays behind until a
            // later run, and the message is passed to the cleanup step.
            return [$"Leftovers from an earlier run could not be cleared: {exception.Message}"];
        }
    }

    /// <summary>
    /// Removes everything the run created — the pushed shooting's remote data, the
    /// probe file, the run's shootings, the client and the sample folder — and
    /// reports failures instead of throwing. Asset entries left discarded by the
    /// shooting removal are counted in the message.
    /// </summary>
    private async Task<StepOutcome> CleanUpAsync(
        RunState state,
        IReadOnlyList<string> leftoverProblems,
        CancellationToken cancellationToken)
    {
        // Problems from the leftover sweep are carried in here, so a failed sweep turns this step
        // red even when this run's own cleanup worked.
        var problems = new List<string>(leftoverProblems);

        // Each removal has its own try so that one failure still lets the rest run. Every failure
        // is collected instead of thrown.
        if (state.PushedShootingId is { } pushedShootingId)
        {
            try
            {
                await transfers.RemoveRemoteAsync(pushedShootingId, cancellationToken);
            }
            catch (Exception exception)
            {
                problems.Add(exception.Message);
            }
        }

        // ProbeFile is non-null only when the delete in the environment step failed.
        if (state.ProbeFile is { } probeFile && File.Exists(probeFile))
        {
            try
            {
                File.Delete(probeFile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add($"The probe file '{probeFile}' is still there: {exception.Message}");
            }
        }

        int discarded = 0;

        if (state.ShootingId is { } shootingId)
        {
            // The run's own shooting is removed first, then any siblings the import created.
            // Siblings are only removed when the test shooting id was set. Each removal is tried
            // separately, so one failure does not keep the others.
            foreach (Guid candidate in state.SiblingShootingIds.Prepend(shootingId))
            {
                try
                {
                    // The returned count of asset entries left discarded is added up for the
                    // success message.
                    discarded += await RemoveShootingAsync(candidate, cancellationToken);
                }
                catch (Exception exception)
                {
                    problems.Add(exception.Message);
                }
            }
        }

        // The client is purged after its shootings, because those shootings point at it through
        // ClientId.
        if (state.ClientId is { } clientId)
        {
            try
            {
                await clients.PurgeAsync(clientId, cancellationToken);
            }
            catch (Exception exception)
            {
                problems.Add(exception.Message);
            }
        }

        if (state.SampleFolder is { } sampleFolder && Directory.Exists(sampleFolder))
        {
            try
            {
                Directory.Delete(sampleFolder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add($"The sample folder '{sampleFolder}' is still there: {exception.Message}");
            }
        }

        if (problems.Count > 0)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                string.Join(" ", problems),
                []);
        }

        string message = discarded == 0
            ? "Files, shooting and client removed."
            : "Files, shooting and client removed. " +
              $"{discarded} asset entries stay in the index as discarded — hidden everywhere, kept so deduplication keeps working.";

        return new StepOutcome(SelfTestStatus.Passed, message, []);
    }

    // --- Steps ---

    /// <summary>FFmpeg, ffprobe and a writable library folder with room to spare.</summary>
    private async Task<StepOutcome> CheckEnvironmentAsync(RunState state, CancellationToken cancellationToken)
    {
        var problems = new List<string>();
        // A missing or blank value falls back to ffmpeg and ffprobe on PATH.
        string? configuredFfmpeg = await settings.GetValueAsync("FfmpegPath", cancellationToken);

        MediaTools tools = ResolveMediaTools(configuredFfmpeg);

        foreach (string executable in new[] { tools.Ffmpeg, tools.Ffprobe })
        {
            if (!IsAvailable(executable))
            {
                // An empty directory part means a bare name that was searched on PATH. Otherwise
                // it was a file path that does not exist.
                problems.Add(string.IsNullOrEmpty(Path.GetDirectoryName(executable))
                    ? $"'{executable}' was not found on PATH — video thumbnails and take splitting will not work."
                    : $"'{executable}' does not exist — video thumbnails and take splitting will not work.");
            }
        }

        string? configuredLibraryRoot = await settings.GetValueAsync(
            "LibraryRoot", cancellationToken);
        // Without a configured value, the default library root is checked.
        string libraryRoot = configuredLibraryRoot ?? IngestDefaults.DefaultLibraryRoot();

        if (!Directory.Exists(libraryRoot))
        {
            problems.Add($"The library folder '{libraryRoot}' does not exist.");
        }
        else
        {
            // A fixed name in the library root, reused on every run.
            var probe = Path.Combine(libraryRoot, "__selftest__.probe");
            var written = false;

            try
            {
                await File.WriteAllTextAsync(probe, "probe", cancellationToken);
                written = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                problems.Add($"The library folder '{libraryRoot}' is not writable: {exception.Message}");
            }

            if (written)
            {
                // The path is stored before the delete. If the delete fails, it stays set and the
                // cleanup tries again.
                state.ProbeFile = probe;

                try
                {
                    File.Delete(probe);
                    state.ProbeFile = null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LogProbeNotDeleted(probe, exception);
                }
            }

            // Free space is read for the drive that holds the library. GetFullPath first makes a
            // relative root absolute.
            long freeBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(libraryRoot))!).AvailableFreeSpace;

            if (freeBytes < RequiredFreeBytes)
            {
                problems.Add($"Only {freeBytes / 1024 / 1024} MB free below the library folder.");
            }
        }

        return problems.Count == 0
            ? new StepOutcome(SelfTestStatus.Passed,
                $"'{tools.Ffmpeg}' and '{tools.Ffprobe}' found, library folder '{libraryRoot}' writable.", [])
            : new StepOutcome(SelfTestStatus.Failed, string.Join(" ", problems), []);
    }

    /// <summary>
    /// Creates the test client and the test shooting and reads the shooting back.
    /// </summary>
    private async Task<StepOutcome> CreateCatalogEntriesAsync(RunState state, CancellationToken cancellationToken)
    {
        // The tagged name lets the leftover sweep of a later run find this client.
        var client = new Client { Name = "__selftest__" };
        await clients.AddAsync(client, cancellationToken);
        state.ClientId = client.Id;

        var shooting = new Shooting
        {
            Title = "__selftest__",
            ClientId = client.Id,
            ProductionDate = DateTime.Today,
        };
        await shootings.AddAsync(shooting, cancellationToken);
        state.ShootingId = shooting.Id;

        // Reading the shooting back checks that the write reached the store, not only that
        // AddAsync returned.
        Shooting? reloaded = await shootings.GetByIdAsync(shooting.Id, cancellationToken);

        return reloaded is null
            ? new StepOutcome(
                SelfTestStatus.Failed,
                "The test shooting could not be read back after being written.",
                [])
            : new StepOutcome(
                SelfTestStatus.Passed, "Client and shooting created and read back.", []);
    }

    /// <summary>
    /// Extracts the sample files plus one file unique to this run, scans them,
    /// imports them into the test shooting and checks that every scanned content
    /// hash is in the catalog afterwards.
    /// </summary>
    private async Task<StepOutcome> ImportSamplesAsync(RunState state, CancellationToken cancellationToken)
    {
        if (state.ShootingId is not { } shootingId)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, "No test shooting — the catalog step did not get that far.", []);
        }

        // A new folder under temp for each run, so sample files from different runs never mix.
        state.SampleFolder = Path.Combine(
            Path.GetTempPath(), "__selftest__" + Guid.CreateVersion7());

        IReadOnlyList<string> samples = await SelfTestSamples.ExtractAsync(state.SampleFolder, cancellationToken);

        // A file unique to this run, so the import always has something new to copy;
        // the later checks work on the samples without it.
        string uniqueFile = Path.GetFullPath(await SelfTestSamples.WriteUniqueFileAsync(state.SampleFolder, cancellationToken));
        // The expected count is the extracted samples whose media type is imported, plus the
        // unique file. For example, 5 extracted files of which 4 are importable give 5 expected.
        int expectedCount = samples.Count(path =>
            IngestDefaults.ImportedMediaTypes.Contains(MediaFileTypes.Classify(path).Value)) + 1;

        IngestScanResult scan = await ingest.ScanAsync(state.SampleFolder, cancellationToken: cancellationToken);
        // The unique file is left out of Samples by comparing full paths case-insensitively, so
        // later steps see only the fixed samples.
        state.Samples = scan.Items.Where(item =>
            !string.Equals(Path.GetFullPath(item.File.SourcePath), uniqueFile, StringComparison.OrdinalIgnoreCase)).ToArray();

        // Samples is already set here, so the rendition and metadata steps still run after a count
        // mismatch.
        if (scan.Items.Count != expectedCount)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                $"The scan found {scan.Items.Count} of {expectedCount} test files.", []);
        }

        // Files the library already holds, or still holds in the bin, are not imported, only the fresh ones.
        IngestResult result = await ingest.ImportAsync(scan, shootingId, cancellationToken: cancellationToken);

        // Sibling shootings are recorded before any failure check, so the cleanup removes them
        // even when the import reported failures.
        state.SiblingShootingIds = [.. result.ShootingIds.Where(id => id != shootingId)];

        if (result.FailedCount > 0)
        {
            IngestItemResult failed = result.Items.First(item => item.Status == IngestItemStatus.Failed);

            return new StepOutcome(
                SelfTestStatus.Failed,
                $"{result.FailedCount} of {expectedCount} files failed to import; the first said: {failed.Error}", []);
        }

        // Duplicates are taken out before the lookup, so identical content counts once. The
        // message still uses expectedCount as its total.
        string[] hashes = [.. scan.Items.Select(item => item.ContentHash).Distinct(StringComparer.Ordinal)];
        IReadOnlyCollection<string> existing = await hashIndex.GetExistingHashesAsync(hashes, cancellationToken);

        if (existing.Count < hashes.Length)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                $"{hashes.Length - existing.Count} of {expectedCount} test files have no asset " +
                "in the catalog after the import.", []);
        }

        // Exactly one imported file means only the unique file was new. The samples were already
        // indexed from an earlier run, where their entries were left as discarded.
        return new StepOutcome(
            SelfTestStatus.Passed,
            result.ImportedCount == 1
                ? $"Nothing new to copy besides this run's unique file — all {expectedCount - 1} sample files " +
                  "were already in the catalog from an earlier run, and all test files are indexed."
                : $"{result.ImportedCount} files imported and verified, {result.SkippedCount} skipped as " +
                  $"already indexed; all {expectedCount} test files are in the catalog.", []);
    }

    /// <summary>The identical file set arrives again and must arrive entirely as already-known files.</summary>
    private async Task<StepOutcome> CheckDeduplicationAsync(RunState state, CancellationToken cancellationToken)
    {
        if (state.SampleFolder is not { } sampleFolder || !Directory.Exists(sampleFolder))
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, "No sample folder — the ingest step did not get that far.", []);
        }

        IngestScanResult rescan = await ingest.ScanAsync(sampleFolder, cancellationToken: cancellationToken);

        // The rescan also covers the unique file, so it has to be known now too.
        return rescan.NewCount == 0
            ? new StepOutcome(
                SelfTestStatus.Passed, $"All {rescan.KnownCount} files recognised as already present.", [])
            : new StepOutcome(
                SelfTestStatus.Failed, $"{rescan.NewCount} files would be imported a second time.", []);
    }

    /// <summary>
    /// Gives every sample file its thumbnail and preview. Extensions without a
    /// sample file are not tested; the step names them.
    /// </summary>
    private async Task<StepOutcome> CheckRenditionsAsync(RunState state, CancellationToken cancellationToken)
    {
        if (state.Samples.Length == 0)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, "No sample files — the ingest step did not get that far.", []);
        }

        var missing = 0;
        var without = new List<string>();

        foreach (IngestScanItem sample in state.Samples)
        {
            Asset? asset = await hashIndex.GetByContentHashAsync(sample.ContentHash, cancellationToken);

            if (asset is null)
            {
                missing++;
                continue;
            }

            // An existing or cached thumbnail is used first. Only when there is none is one
            // generated from the sample's source file.
            string? thumbnail = await thumbnails.GetOrCreateAsync(asset, cancellationToken: cancellationToken)
                ?? await thumbnails.GenerateAsync(
                    sample.File.SourcePath, sample.File.MediaType, sample.ContentHash, cancellationToken);

            string? preview = await thumbnails.GetOrCreatePreviewAsync(asset, cancellationToken: cancellationToken)
                ?? await thumbnails.GeneratePreviewAsync(
                    sample.File.SourcePath, sample.File.MediaType, sample.ContentHash, cancellationToken);

            if (thumbnail is null || preview is null)
            {
                // Extensions are collected once per failing file and made distinct,
                // case-insensitively, only when the message is built.
                without.Add(Path.GetExtension(sample.File.FileName));
            }
        }

        // This is checked before the partial case, so a fully empty index gets its own message.
        if (missing == state.Samples.Length)
        {
            return new StepOutcome(
                SelfTestStatus.Failed, "No assets in the catalog — the ingest step did not import anything.", []);
        }

        if (missing > 0)
        {
            return new StepOutcome(
                SelfTestStatus.Failed, $"{missing} of {state.Samples.Length} sample files have no asset in the catalog.", []);
        }

        if (without.Count > 0)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                "No thumbnail or preview for: " + string.Join(", ", without.Distinct(StringComparer.OrdinalIgnoreCase)), []);
        }

        // Completed rather than Passed, and the line carries the list of extensions that had no
        // sample.
        return new StepOutcome(
            SelfTestStatus.Completed,
            $"Thumbnail and preview for all {state.Samples.Length} sample files. " +
            $"{SelfTestSamples.UncoveredExtensions.Count} formats have no sample file and were not tested.",
            SelfTestSamples.UncoveredExtensions);
    }

    /// <summary>
    /// Reads the RAW sample's camera model back from the catalog.
    /// </summary>
    private async Task<StepOutcome> CheckMetadataAsync(RunState state, CancellationToken cancellationToken)
    {
        // The metadata check depends on a sample with the .arw extension being among the extracted
        // files.
        IngestScanItem? raw = state.Samples.FirstOrDefault(sample =>
            sample.File.FileName.EndsWith(".arw", StringComparison.OrdinalIgnoreCase));

        if (raw is null)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, "The RAW sample was not scanned — the ingest step did not get that far.", []);
        }

        Asset? asset = await hashIndex.GetByContentHashAsync(raw.ContentHash, cancellationToken);

        if (asset is null)
        {
            return new StepOutcome(SelfTestStatus.Failed, "The RAW sample is not in the catalog.", []);
        }

        return !string.IsNullOrEmpty(asset.CameraModel)
            ? new StepOutcome(SelfTestStatus.Passed, $"Capture metadata read from the RAW: {asset.CameraModel}.", [])
            : new StepOutcome(
                SelfTestStatus.Failed,
                "The RAW carries no camera model — the RAW decoder could not read it.", []);
    }

    /// <summary>
    /// Uploads one small object with a pre-signed PUT and pulls it back over a
    /// pre-signed GET, so both directions run through the signer and settings the
    /// product uses.
    /// <para>The object lives under <c>selftest/</c> in the bucket and is deleted at
    /// the end; nothing of it ends up in the catalog.</para>
    /// </summary>
    private async Task<StepOutcome> CheckSignedUrlAsync(CancellationToken cancellationToken)
    {
        RemoteStorageSettings remote = await storage.GetSettingsAsync(cancellationToken);

        if (!remote.IsConfigured)
        {
            return new StepOutcome(
                SelfTestStatus.NotConfigured, "No bucket configured — there is nothing to sign against.", []);
        }

        // A fresh key under selftest/ on every call, so parallel or earlier runs never collide.
        var key = $"selftest/signed-{Guid.CreateVersion7():N}";
        var payload = $"ingest.studio self-test {DateTime.UtcNow:O}";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload);

        // The checksum goes along with the upload, so the bucket verifies the content
        // it stores.
        var checksum = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes));
        HttpClient direct = probe.Client;
        // One lifetime covers both URLs. Ten minutes has to span the upload and the download.
        var lifetime = TimeSpan.FromMinutes(10);

        try
        {
            Uri putUrl = await signer.SignPutAsync(key, lifetime, checksum, cancellationToken);

            // The upload content and response are disposed before the download starts.
            using (var content = new ByteArrayContent(bytes))
            {
                content.Headers.Add("x-amz-checksum-sha256", checksum);

                using HttpRequestMessage put = new(HttpMethod.Put, putUrl) { Content = content };
                using HttpResponseMessage putResponse = await direct.SendAsync(put, cancellationToken);

                if (!putResponse.IsSuccessStatusCode)
                {
                    // Only the first 200 characters of the error body go into the message.
                    string putBody = await putResponse.Content.ReadAsStringAsync(cancellationToken);

                    return new StepOutcome(
                        SelfTestStatus.Failed,
                        $"The bucket refused the signed upload with {(int)putResponse.StatusCode}. {Excerpt(putBody)}", []);
                }
            }

            Uri getUrl = await signer.SignGetAsync(key, lifetime, cancellationToken);

            using HttpResponseMessage getResponse = await direct.GetAsync(getUrl, cancellationToken);

            if (!getResponse.IsSuccessStatusCode)
            {
                return new StepOutcome(
                    SelfTestStatus.Failed,
                    $"The signed download answered {(int)getResponse.StatusCode}.", []);
            }

            var echoed = await getResponse.Content.ReadAsStringAsync(cancellationToken);

            // An ordinal string comparison of the UTF-8 text that went up.
            if (echoed != payload)
            {
                return new StepOutcome(
                    SelfTestStatus.Failed,
                    "What came back is not what went up — the round trip changed the content.", []);
            }

            return new StepOutcome(
                SelfTestStatus.Passed,
                $"{bytes.Length} bytes uploaded and read back through pre-signed URLs, " +
                $"checksum verified by the bucket.", []);
        }
        finally
        {
            // The object is deleted whether the round trip passed, failed or threw, and with no
            // token, so a cancelled step still tries to remove it. Delete failures are only
            // logged.
            try
            {
                await storage.DeleteAsync(key, CancellationToken.None);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogStepFailed(SelfTestStepKind.SignedUrl, exception);
            }
        }
    }

    /// <summary>
    /// Checks that the objects of a shooting marked as backed up are in the bucket
    /// and re-hashes one of them against its catalog entry.
    /// <para>
    /// The most recently backed-up shooting outside this run is chosen. Listing
    /// confirms presence; the smallest object not above
    /// <see cref="MaxCheckDownloadBytes"/> is fetched back, re-hashed and compared to
    /// what the catalog recorded.
    /// </para>
    /// <para>
    /// The downloaded file is hashed and discarded; nothing local changes.
    /// </para>
    /// </summary>
    private async Task<StepOutcome> CheckBackupAsync(RunState state, CancellationToken cancellationToken)
    {
        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return new StepOutcome(
                SelfTestStatus.NotConfigured, "No bucket configured — there is no backup to check.", []);
        }

        // Shootings with no entry in this map are not treated as backed up.
        IReadOnlyDictionary<Guid, ShootingBackupState> states = await shootings.QueryBackupStatesAsync(
            cancellationToken: cancellationToken);

        // Every shooting marked as backed up except this run's own.
        List<Shooting> backedUpShootings = (await shootings.QueryAsync(
                cancellationToken: cancellationToken))
            .Where(shooting =>
                states.TryGetValue(shooting.Id, out ShootingBackupState backupState)
                && backupState == ShootingBackupState.BackedUp
                && shooting.Id != state.ShootingId
                && !shooting.Title.StartsWith("__selftest__", StringComparison.Ordinal))
            .ToList();

        if (backedUpShootings.Count == 0)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, "No shooting in this catalog is backed up yet — nothing to check against.", []);
        }

        // The shooting with the latest LastBackupAt is checked.
        Shooting chosen = backedUpShootings.OrderByDescending(shooting => shooting.LastBackupAt).First();

        IReadOnlyList<Asset> backedUp = await assets.QueryAsync(
            new AssetQuery { ShootingId = chosen.Id, ExcludeDiscarded = true },
            cancellationToken);

        if (backedUp.Count == 0)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped, $"'{chosen.Title}' is marked as backed up but holds no assets.", []);
        }

        // Objects are keyed by content hash, so assets with identical content share one key and
        // are counted once.
        List<string> keys = backedUp.Select(asset => RemoteStorageDefaults.ObjectKey(asset.ContentHash))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        IReadOnlyDictionary<string, long> sizes = await storage.GetSizesAsync(keys, cancellationToken);

        List<string> missing = keys.Where(key => !sizes.ContainsKey(key)).ToList();

        if (missing.Count > 0)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                $"'{chosen.Title}' is marked as backed up, but {missing.Count} of {keys.Count} " +
                $"object(s) are not in the bucket: {string.Join(", ", missing.Take(10))}", []);
        }

        // The limit is inclusive. 256 MiB is 268,435,456 bytes, and an object of exactly that size
        // is still fetched.
        List<KeyValuePair<string, long>> verifiable = sizes
            .Where(entry => entry.Value <= MaxCheckDownloadBytes).ToList();

        if (verifiable.Count == 0)
        {
            return new StepOutcome(
                SelfTestStatus.Passed,
                $"'{chosen.Title}': all {keys.Count} object(s) present. None of them is small enough " +
                "to fetch back and re-hash here.", []);
        }

        // The smallest object keeps the download as short as possible.
        KeyValuePair<string, long> smallest = verifiable.OrderBy(entry => entry.Value).First();

        // Any asset whose hash maps to that key will do, because all such assets carry the same
        // hash.
        Asset expected = backedUp.First(asset =>
            RemoteStorageDefaults.ObjectKey(asset.ContentHash) == smallest.Key);

        // A fresh name in the temp folder for each run. The finally block deletes it whether or
        // not the comparison passed.
        var temporary = Path.Combine(
            Path.GetTempPath(), "__selftest__" + Guid.CreateVersion7().ToString("N"));

        try
        {
            await storage.DownloadFileAsync(smallest.Key, temporary, cancellationToken: cancellationToken);
            var stored = await hasher.ComputeHashAsync(temporary, cancellationToken: cancellationToken);

            if (!string.Equals(stored, expected.ContentHash, StringComparison.Ordinal))
            {
                return new StepOutcome(
                    SelfTestStatus.Failed,
                    $"The stored copy of '{expected.FileName}{expected.FileExtension}' no longer matches " +
                    $"the catalog: expected {expected.ContentHash}, read {stored}.", []);
            }

            return new StepOutcome(
                SelfTestStatus.Passed,
                $"'{chosen.Title}': all {keys.Count} object(s) present, and " +
                $"'{expected.FileName}{expected.FileExtension}' ({smallest.Value} bytes) still matches " +
                "its hash.", []);
        }
        finally
        {
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                LogStepFailed(SelfTestStepKind.BackupCheck, exception);
            }
        }
    }

    /// <summary>
    /// Confirms that the newest database dump in the bucket exists and is recent.
    /// <para>
    /// A host that does not hold the database cannot list the dumps; there the
    /// step is skipped, not failed.
    /// </para>
    /// </summary>
    private async Task<StepOutcome> ReadCatalogDumpAsync(CancellationToken cancellationToken)
    {
        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return new StepOutcome(
                SelfTestStatus.NotConfigured, "No bucket configured — the database backup cannot leave this machine.", []);
        }

        IReadOnlyDictionary<string, RemoteObject> dumps;

        try
        {
            dumps = await storage.GetSizesUnderAsync("catalog-dumps/", cancellationToken);
        }
        catch (NotSupportedException)
        {
            return new StepOutcome(
                SelfTestStatus.Skipped,
                "This host does not hold the database; its backup is the server's business.", []);
        }

        if (dumps.Count == 0)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                "No database dump under 'catalog-dumps/'. The catalog's own rows exist on one machine only.", []);
        }

        // The newest dump is chosen by LastModified. For example, a dump 40 hours old is over the
        // 36-hour limit and fails.
        KeyValuePair<string, RemoteObject> newest = dumps.OrderByDescending(entry => entry.Value.LastModified).First();
        TimeSpan age = DateTimeOffset.UtcNow - newest.Value.LastModified;

        if (age > MaxDumpAge)
        {
            return new StepOutcome(
                SelfTestStatus.Failed,
                $"The newest dump in the bucket is {age.TotalHours:0} hours old " +
                $"({Path.GetFileName(newest.Key)}). Dumps run daily.", []);
        }

        return new StepOutcome(
            SelfTestStatus.Passed,
            $"{dumps.Count} dump(s) in the bucket, newest {Path.GetFileName(newest.Key)} " +
            $"({newest.Value.SizeBytes} bytes, {age.TotalHours:0} hours old).", []);
    }

    /// <summary>
    /// A 250-character body becomes its first 200 characters followed by an ellipsis.
    /// </summary>
    private static string Excerpt(string body) =>
        body.Length > 200 ? body[..200] + "…" : body;

    /// <summary>
    /// FFmpeg and ffprobe as configured: a configured FFmpeg path brings the ffprobe
    /// beside it when there is one, while the default is the plain executable name
    /// on PATH.
    /// </summary>
    private static MediaTools ResolveMediaTools(string? configuredFfmpegPath)
    {
        if (string.IsNullOrWhiteSpace(configuredFfmpegPath))
        {
            return new MediaTools("ffmpeg", "ffprobe");
        }

        var directory = Path.GetDirectoryName(configuredFfmpegPath);

        if (string.IsNullOrEmpty(directory))
        {
            // A bare configured name carries no folder to look beside, so ffprobe comes from PATH.
            return new MediaTools(configuredFfmpegPath, "ffprobe");
        }

        // ffprobe is looked for beside the configured ffmpeg with the same extension. For example,
        // C:\tools\ffmpeg.exe gives C:\tools\ffprobe.exe if that file exists, and plain ffprobe on
        // PATH if it does not.
        var sibling = Path.Combine(directory, "ffprobe" + Path.GetExtension(configuredFfmpegPath));

        return new MediaTools(configuredFfmpegPath, File.Exists(sibling) ? sibling : "ffprobe");
    }

    /// <summary>A location if it is a file, otherwise the executable name as a PATH entry.</summary>
    private static bool IsAvailable(string tool)
    {
        // A tool with a folder part is checked as a file only and is never looked up on PATH.
        if (!string.IsNullOrEmpty(Path.GetDirectoryName(tool)))
        {
            return File.Exists(tool);
        }

        return IsOnPath(tool);
    }

    private static bool IsOnPath(string executable)
    {
        string[] directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // On Windows the bare name is tried first, then each PATHEXT extension, with .EXE when
        // PATHEXT is unset. Elsewhere only the bare name is tried.
        string[] extensions = OperatingSystem.IsWindows()
            ? [string.Empty, .. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
            : [string.Empty];

        return directories.Any(directory => extensions.Any(extension =>
        {
            try
            {
                return File.Exists(Path.Combine(directory, executable + extension));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }));
    }

    /// <summary>The two executables the media capability is configured with, together.</summary>
    /// <param name="Ffmpeg">The executable name or file path for <c>ffmpeg</c>.</param>
    /// <param name="Ffprobe">The executable name or file path for <c>ffprobe</c>.</param>
    private sealed record MediaTools(string Ffmpeg, string Ffprobe);

    /// <summary>
    /// The self-test failed while running a step.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Self-test step {Step} failed.")]
    private partial void LogStepFailed(SelfTestStepKind step, Exception exception);

    /// <summary>
    /// A probe file could not be removed afterwards.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not delete the self-test probe file '{Probe}'.")]
    private partial void LogProbeNotDeleted(string probe, Exception exception);

    /// <summary>
    /// Left-overs from a previous run could not be cleared.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Clearing leftovers from an earlier self-test run failed.")]
    private partial void LogCleanupFailed(Exception exception);
}
