/*
 * Drives DaVinci Resolve through IDaVinciResolveBridge, one shooting per call. It builds the
 * shooting's project from the catalog's clips, reads clip marks back into the catalog, exports and
 * backs up the .drp, releases originals that have proxies, and links renders found in the output
 * folder. Every public entry point first loads an EditingContext (shooting, assets, library root
 * and folder) and derives the project name and paths from it. Open, export and backup share a
 * per-shooting sync note under syncRoot. It holds the .drp's last hash, the cloud's hash and
 * Resolve's modified stamp, and is read and written only while the static NoteGate is held. A
 * separate .seeded marker records that the catalog's marks went into the project; SyncMarksAsync
 * reads no marks before it exists.
 */
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Marks;
using ZalviRel.Core.Editing.Resolve.Proxies;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Editing.Resolve.Sync;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.ResolveProject;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Editors.Common;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// Opens a shooting's footage and audio as a DaVinci Resolve project, keeps the project file in step
/// with the cloud storage, and links the renders Resolve brings back.
/// </summary>
public sealed partial class DaVinciResolveEditingService(IShootingRepository shootings, IAssetRepository assets, IAssetLocationRepository locations, IAssetMarkRepository marks, ISettingsRepository settings, IContentHasher hasher, IThumbnailService thumbnails, IDaVinciResolveBridge bridge, ILogger<DaVinciResolveEditingService> logger, string syncRoot, ZalviRel.Interfaces.Storage.Backup.IBackupQueue? backups = null, ZalviRel.Interfaces.Storage.IResolveProjectTransfer? transfer = null, ResolveProjectBackup? backup = null, ZalviRel.Interfaces.Storage.IMaterialLibrary? materials = null, ZalviRel.Interfaces.Editing.Resolve.IResolveProxies? proxies = null, ZalviRel.Interfaces.Storage.ILocalCopyService? copies = null) : IDaVinciResolveEditingService
{
    /// <inheritdoc />
    public Task<DaVinciResolveOpenResult> OpenAsync(Guid shootingId, bool show = true, CancellationToken cancellationToken = default)
        => OpenCoreAsync(shootingId, show, forRender: false, cancellationToken);

    /// <summary>
    /// Shared path of OpenAsync and OpenForRenderAsync. forRender never creates a project: it
    /// returns ProjectFileUnavailable when no .drp lies here, asks the bridge to export on open, and neither
    /// watches for backup nor queues proxies.
    /// </summary>
    private async Task<DaVinciResolveOpenResult> OpenCoreAsync(Guid shootingId, bool show, bool forRender, CancellationToken cancellationToken)
    {
        // Throws InvalidOperationException when the shooting is not found, so an unknown id
        // surfaces as an exception rather than as a status.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        // Without a single usable video or audio clip the result is NoAssets, even when a .drp
        // already lies here.
        List<Asset> clips = ClipsOf(context);
        if (clips.Count is 0)
            return new(DaVinciResolveOpenStatus.NoAssets, ProjectName: null, 0, null);

        // Each bin holds only clip files that exist here, so a clip whose original was released
        // does not appear in Footage.
        List<BridgeBin> bins =
        [
            new(FootageBinName, ClipPaths<Video>(context, clips)),
            new(AudioBinName, ClipPaths<Audio>(context, clips)),
        ];
        // Empty bins are dropped. emptyCatalog is taken before the material bins are added, so
        // materials alone never count as content.
        bins = [.. bins.Where(bin => bin.FilePaths.Count > 0)];
        bool emptyCatalog = bins.Count is 0;
        foreach (MaterialKind kind in MaterialDefaults.Kinds)
        {
            // A material kind without a bin name gets no bin; when the material library is absent,
            // no material bins are added at all.
            string? binName = MaterialDefaults.BinName(kind);
            if (binName is null)
                continue;
            IReadOnlyList<string>? paths = materials?.LocalPaths(kind);
            if (paths is { Count: > 0 })
                bins.Add(new(binName, paths));
        }
        // Marks of clips whose files exist here, handed to the bridge so the project can start
        // with the catalog's ratings, colors and keywords.
        List<ResolveClipMetadata> markSeeds = await SeedsAsync(context, clips, cancellationToken);

        string homeFolder = Path.Combine(context.LibraryRoot, context.RelativeFolder);
        // The project is named after the shooting's folder. For library root /lib and folder
        // Shoots/Wedding, the project is Wedding, the file is
        // /lib/Shoots/Wedding/Resolve/Wedding.drp, and renders go to
        // /lib/Shoots/Wedding/Output/Resolve.
        string project = new DirectoryInfo(homeFolder).Name;
        string outputFolder = Path.Combine(homeFolder, OutputFolderName, ResolveSubfolderName);
        // The paths Resolve renders by — the original when the clip stayed here, the standing
        // proxy where the copy was released.
        List<ProxyClip> proxyClips = ProxyClipsOf(context, clips, homeFolder);

        string projectFilePath = ProjectFilePath(homeFolder, project);
        // Proxies are fetched before the gate is taken, so a slow download does not hold up other
        // shootings' note work.
        await FetchProxiesAsync(shootingId, homeFolder, proxyClips, cancellationToken);
        // NoteGate is static and held across the cloud fetch and the bridge call. A second open,
        // export or backup in this process waits until this one returns.
        await NoteGate.WaitAsync(cancellationToken);
        try
        {
            // The device's note before this open — read first, because the note written
            // afterwards is this device's alone.
            ResolveProjectSync? noteBefore = ResolveProjectSync.Read(syncRoot, shootingId);
            // What the cloud storage holds — the other device's exports.
            string? cloudHash = noteBefore?.CloudHash;
            // Without a transfer service the cloud hash stays the one last noted and only a local
            // .drp can be used.
            if (transfer != null)
            {
                try
                {
                    // The noted cloud hash goes along, and the returned CloudHash replaces the
                    // local value whether or not a new file came down.
                    ResolveProjectFetchResult fetch = await transfer.FetchResolveProjectAsync(shootingId, projectFilePath, noteBefore?.CloudHash, cancellationToken);
                    cloudHash = fetch.CloudHash;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    // Not asked changes nothing by itself: a .drp that lies here is worked with;
                    // without one no project is created.
                    LogCloudNotAsked(logger, ex, shootingId);
                    // After a failed fetch the open goes on only when a .drp already lies here;
                    // otherwise nothing is created and the exception message is returned.
                    if (!File.Exists(projectFilePath))
                        return new(DaVinciResolveOpenStatus.ProjectFileUnavailable, project, 0, ex.Message);
                }
            }

            // An empty catalog can still open a project whose .drp lies here. Only with no file at
            // all does it end as NoAssets.
            if (emptyCatalog && !File.Exists(projectFilePath))
                return new(DaVinciResolveOpenStatus.NoAssets, project, 0, null);
            // A render open never creates a project, so it needs the file.
            if (forRender && !File.Exists(projectFilePath))
                return new(DaVinciResolveOpenStatus.ProjectFileUnavailable, project, 0, null);
            // The note only gets the updated cloud hash here. With no earlier note there is
            // nothing to update, and noteAfter stays null.
            ResolveProjectSync? noteAfter = noteBefore is null
                ? null
                : noteBefore with { CloudHash = cloudHash };

            // The .drp must be taken in once it is not the one this device last noted.
            string? projectFileHash = File.Exists(projectFilePath)
                ? await hasher.ComputeHashAsync(projectFilePath, bytesRead: null, cancellationToken)
                : null;
            // With no note but a file present, the hashes differ and the file counts as changed. A
            // .drp first fetched from the cloud is therefore imported.
            bool projectFileChanged = projectFileHash != null && noteBefore?.ProjectFileHash != projectFileHash;

            // SeedExisting asks the bridge to put the catalog's marks into existing clips when the
            // file was just taken in or this device never seeded. Only proxies whose file exists
            // are passed.
            BridgeResult result = await bridge.EnsureProjectAsync(new BridgeRequest(
                project,
                bins,
                outputFolder,
                projectFilePath,
                homeFolder,
                projectFileChanged,
                show,
                markSeeds,
                SeedExisting: projectFileChanged || !IsSeeded(shootingId),
                MaterialsFolder: materials?.Folder,
                Proxies: [.. proxyClips.Where(clip => File.Exists(clip.ProxyPath)).Select(clip => new BridgeProxy(clip.ClipPath, clip.ProxyPath))],
                ForRender: forRender), cancellationToken);
            // Exactly one branch runs. A failure is logged with nothing noted. An import notes the
            // new hash with no modified stamp, so the next backup exports instead of pushing. A
            // new or fileless project is exported. Otherwise only a changed cloud hash is written.
            if (result.Status is not BridgeStatus.Ok)
                LogOpenFailed(logger, DaVinciResolveBridge.FailureLevel(result.Status), shootingId, result.Status, result.Message);
            else if (result.ProjectImported && projectFileHash != null)
                WriteNote(shootingId, new ResolveProjectSync(projectFileHash, cloudHash, ProjectModifiedAt: null));
            else if (!forRender && (result.ProjectCreated || !File.Exists(projectFilePath)))
                await ExportAsync(shootingId, project, projectFilePath, noteAfter, cancellationToken);
            else if (noteAfter != null && noteAfter != noteBefore)
                WriteNote(shootingId, noteAfter);
            // The seeded marker is set after any successful open, render opens included.
            if (result.Status is BridgeStatus.Ok)
            {
                NoteSeeded(shootingId);
                // The first open is the signal that the shooting is being edited.
                if (!forRender)
                    backup?.Watch(shootingId);
            }
            // Proxies are queued even when the bridge failed, because the check looks only at
            // files here.
            if (!forRender)
                await QueueProxiesAsync(shootingId, proxyClips, cancellationToken);
            // emptyCatalog goes back with the result, so a caller can tell a project opened from
            // its .drp alone.
            return new(MapStatus(result.Status), project, result.ImportedClipCount, result.Message, emptyCatalog);
        }
        finally { NoteGate.Release(); }
    }

    /// <summary>
    /// Reads the marks Resolve holds for the shooting's clips into the catalog — rating,
    /// clip color, keywords and the good take.
    /// </summary>
    /// <remarks>
    /// A project that was never seeded or is not open in Resolve gets NotOpen or NotSeeded;
    /// a mark Resolve has nothing for is left alone.
    /// </remarks>
    public async Task<ResolveMarksResult> SyncMarksAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Like OpenAsync, an unknown shooting throws rather than returning a status.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        List<Asset> clips = ClipsOf(context);
        if (clips.Count is 0)
            return new(ResolveMarksStatus.NoAssets, 0, null);
        // Checked before any bridge call. Without the marker, Resolve's marks could be empty
        // defaults, and reading them would overwrite the catalog.
        if (!IsSeeded(shootingId))
            return new(ResolveMarksStatus.NotSeeded, 0, null);

        // ReadMarksAsync gets only the project name, derived the same way as in OpenCoreAsync.
        BridgeResult read = await bridge.ReadMarksAsync(ProjectOf(context).Name, cancellationToken);
        if (read.Status is not BridgeStatus.Ok)
        {
            LogMarksFailed(logger, DaVinciResolveBridge.FailureLevel(read.Status), shootingId, read.Status, read.Message);
            // Busy and other failures map to BridgeError, while NotRunning and
            // ScriptingUnavailable keep their own status.
            return new(MapMarksStatus(read.Status), 0, read.Message);
        }
        // Read went through, but the shooting's project is not open in Resolve, so there are no
        // marks to trust.
        if (!read.ProjectOpen)
            return new(ResolveMarksStatus.NotOpen, 0, null);

        // With duplicate paths, TryAdd keeps the first clip's id, and Resolve's report goes to
        // that asset only.
        Dictionary<string, Guid> assetByPath = new(FilePathComparer);
        foreach (Asset clip in clips)
            assetByPath.TryAdd(ClipPath(context, clip), clip.Id);

        // Reported paths are normalized before lookup, and clips from outside this shooting are
        // dropped. When one file shows up more than once, its reports are merged into one set of
        // marks per asset.
        Dictionary<Guid, ResolveClipMarks> reported = (read.Clips ?? [])
            .Select(clip => clip with { FilePath = Normalized(clip.FilePath) })
            .Where(clip => assetByPath.ContainsKey(clip.FilePath))
            .GroupBy(clip => assetByPath[clip.FilePath])
            .ToDictionary(group => group.Key, group =>
                ResolveMarks.Merge([.. group.Select(ResolveMarks.Read)]));
        // A clip Resolve reports nothing for is a clip it does not know — never a reason to
        // clear the catalog's marks.
        if (reported.Count is 0)
            return new(ResolveMarksStatus.Synced, 0, null);

        // AssetMarkWrites gathers only the differences found in Collect; Count then says how many
        // writes were applied.
        AssetMarkWrites writes = new();
        // Only assets Resolve reported on are loaded, and their current marks are what the reports
        // are compared with.
        IReadOnlyList<Asset> reportedAssets = await assets.GetByIdsAsync([.. reported.Keys], cancellationToken);
        foreach (Asset asset in reportedAssets)
            Collect(writes, asset, reported[asset.Id]);
        // The writes go to the mark repository together after all assets are compared.
        await writes.ApplyAsync(marks, cancellationToken);
        return new(ResolveMarksStatus.Synced, writes.Count, null);
    }

    /// <summary>
    /// The catalog's marks as seeds for the project — one per clip whose file exists.
    /// </summary>
    private async Task<List<ResolveClipMetadata>> SeedsAsync(EditingContext context, List<Asset> clips, CancellationToken cancellationToken)
    {
        // Assets are loaded again by id; those without a path drop out. Seed may return nothing
        // for an asset, and OfType removes those nulls.
        var all = await assets.GetByIdsAsync([.. clips.Select(clip => clip.Id)], cancellationToken);
        return [.. all
            .Where(asset => asset.RelativePath is not null)
            .Select(asset => ResolveMarks.Seed(ClipPath(context, asset), asset))
            .OfType<ResolveClipMetadata>()
            .Where(seed => File.Exists(seed.FilePath))];
    }

    /// <summary>Whether the catalog's marks were seeded into the shooting's project on this device.</summary>
    private bool IsSeeded(Guid shootingId)
        => File.Exists(SeededMarkerPath(shootingId));

    /// <summary>
    /// Creates syncRoot if needed and writes an empty marker file. Only its existence is ever
    /// checked.
    /// </summary>
    private void NoteSeeded(Guid shootingId)
    {
        try
        {
            Directory.CreateDirectory(syncRoot);
            File.WriteAllText(SeededMarkerPath(shootingId), string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write leaves marks unreadable by SyncMarksAsync until a later successful
            // open writes the marker.
            LogSeededNotNoted(logger, ex, shootingId);
        }
    }

    /// <summary>
    /// The N format gives the id as 32 hex digits without hyphens, so the file name holds no
    /// separators.
    /// </summary>
    private string SeededMarkerPath(Guid shootingId)
        => Path.Combine(syncRoot, $"{shootingId:N}.seeded");

    // A path that will not normalize reports as asked: the lookup then misses it, which is
    // what an unreadable path is.
    private static string Normalized(string filePath)
    {
        // GetFullPath resolves relative parts and separators, so the lookup compares like with
        // like against paths built by ClipPath.
        try { return Path.GetFullPath(filePath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return filePath;
        }
    }

    /// <summary>One clip's reported marks folded into the writes — only what differs from the catalog.</summary>
    private static void Collect(AssetMarkWrites writes, Asset asset, ResolveClipMarks reported)
    {
        // Only the Picked pick follows Resolve; any other pick value stays unless Resolve reports a
        // good take, which then turns it into Picked.
        if (reported.GoodTake && asset.EditorPick.GetValueOrDefault() is not EditorPick.Picked)
            writes.Pick(EditorPick.Picked, asset.Id);
        else if (!reported.GoodTake && asset.EditorPick.GetValueOrDefault() is EditorPick.Picked)
            writes.Pick(EditorPick.None, asset.Id);
        // A missing catalog rating counts as 0, so a reported 0 on an unrated asset writes
        // nothing.
        if ((asset.Rating ?? 0) != reported.Rating)
            writes.Rating(reported.Rating, asset.Id);
        // No color is a label too: a color Resolve no longer reports is a color withdrawn.
        string? catalogColor = ResolveClipColors.Of(asset.ColorLabel);
        // Compared ordinally, and a null reported color against a set catalog color writes a null
        // label.
        if (!string.Equals(reported.ClipColor, catalogColor, StringComparison.Ordinal))
            writes.Label(reported.ClipColor, asset.Id);
        // Only the asset's human keywords are compared; Keywords receives the whole asset, so how
        // the others are kept lies with AssetMarkWrites.
        if (!AssetMarkWrites.SameKeywords(AssetMarkWrites.HumanKeywords(asset), reported.Keywords))
            writes.Keywords(asset, reported.Keywords);
    }

    /// <summary>
    /// Any bridge status not listed, an unknown value included, becomes Failed.
    /// </summary>
    private static DaVinciResolveOpenStatus MapStatus(BridgeStatus status) => status switch
    {
        BridgeStatus.Ok => DaVinciResolveOpenStatus.Opened,
        BridgeStatus.NotRunning => DaVinciResolveOpenStatus.NotRunning,
        BridgeStatus.Busy => DaVinciResolveOpenStatus.Busy,
        BridgeStatus.ScriptingUnavailable => DaVinciResolveOpenStatus.ScriptingUnavailable,
        _ => DaVinciResolveOpenStatus.Failed,
    };

    /// <summary>
    /// Called only after a failed read, so Ok has no case; Busy falls to BridgeError.
    /// </summary>
    private static ResolveMarksStatus MapMarksStatus(BridgeStatus status) => status switch
    {
        BridgeStatus.NotRunning => ResolveMarksStatus.NotRunning,
        BridgeStatus.ScriptingUnavailable => ResolveMarksStatus.ScriptingUnavailable,
        _ => ResolveMarksStatus.BridgeError,
    };

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not note that the Resolve project of shooting {ShootingId} got the catalog's marks; its marks are not read until the next open notes it.")]
    private static partial void LogSeededNotNoted(ILogger logger, Exception exception, Guid shootingId);

    [Microsoft.Extensions.Logging.LoggerMessage(Message = "Resolve could not report the marks of shooting {ShootingId}: {Status} {Message}")]
    private static partial void LogMarksFailed(ILogger logger, LogLevel level, Guid shootingId, BridgeStatus status, string? message);

    /// <summary>
    /// WorkingRoot is the full path of the shooting folder under the library root, used as the root
    /// of assets stored in Working.
    /// </summary>
    private sealed record EditingContext(Shooting Shooting, IReadOnlyList<Asset> Assets, string LibraryRoot, string? WorkingRoot, string RelativeFolder);

    /// <summary>
    /// Deconstructed into name and path by the export entry points.
    /// </summary>
    private sealed record ProjectLocation(string Name, string FilePath);

    /// <inheritdoc />
    public async Task<DaVinciResolveExportResult> ExportProjectAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // NoAssets still reports where the project would be.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        if (ClipsOf(context).Count == 0)
            return new(DaVinciResolveExportStatus.NoAssets, ProjectOf(context).Name, ProjectOf(context).FilePath, null);
        (string projectName, string projectFilePath) = ProjectOf(context);
        await NoteGate.WaitAsync(cancellationToken);
        // The note is read inside the gate, so it cannot change between this read and
        // ExportAsync's write.
        try { return await ExportAsync(shootingId, projectName, projectFilePath, ResolveProjectSync.Read(syncRoot, shootingId), cancellationToken); }
        finally { NoteGate.Release(); }
    }

    /// <summary>
    /// Backs the shooting's project up into the cloud storage — exported again only when Resolve
    /// changed it since this device's last export.
    /// </summary>
    public async Task<DaVinciResolveExportResult> BackUpProjectAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Like ExportProjectAsync, this returns NoAssets before the gate is taken.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        if (ClipsOf(context).Count == 0)
            return new(DaVinciResolveExportStatus.NoAssets, ProjectOf(context).Name, ProjectOf(context).FilePath, null);
        (string projectName, string projectFilePath) = ProjectOf(context);
        await NoteGate.WaitAsync(cancellationToken);
        try
        {
            ResolveProjectSync? note = ResolveProjectSync.Read(syncRoot, shootingId);
            // A .drp that differs from the note is one this device has not taken in; exporting
            // Resolve's state would overwrite it.
            if (await IsForeignAsync(projectFilePath, note, cancellationToken))
            {
                LogProjectFileNewer(logger, shootingId);
                return new(DaVinciResolveExportStatus.ProjectFileNewer, projectName, projectFilePath, null);
            }

            // Resolve's ProjectModifiedAt is its own counter, compared only with the value this
            // device noted right after its own last export.
            BridgeResult read = await bridge.GetProjectModifiedAsync(projectName, cancellationToken);
            // Without a modified stamp there is no knowing whether Resolve changed, so the backup
            // stops with the mapped status.
            if (read.Status is not BridgeStatus.Ok)
            {
                LogModifiedFailed(logger, DaVinciResolveBridge.FailureLevel(read.Status), shootingId, read.Status, read.Message);
                return new(MapExportStatus(read.Status), projectName, projectFilePath, read.Message);
            }
            // The shortcut needs a noted stamp. After an import none is noted, so the first backup
            // after an import always exports.
            if (note is not null
                && note.ProjectModifiedAt is { } seen
                && read.ProjectModifiedAt == seen
                && File.Exists(projectFilePath))
            {
                // Nothing changed in Resolve: the file that lies here is sent as it is.
                ResolveProjectPushResult? push = await PushAsync(shootingId, projectName, projectFilePath, note.CloudHash, cancellationToken);
                // Pushed or UpToDate take the hash that was sent; NoManifest and
                // NotConfigured clear it; any other result keeps the old hash.
                string? cloudHash = CloudHashAfter(push, note.CloudHash);
                // Written only when the cloud hash moved, so an unchanged push leaves the note
                // file alone.
                if (cloudHash != note.CloudHash)
                    WriteNote(shootingId, note with { CloudHash = cloudHash });
                // NoManifest means the cloud had no place for the file yet; queueing a shooting
                // push lets the .drp travel with it.
                if (push?.Status is ResolveProjectPushStatus.NoManifest)
                    await QueuePushAsync(shootingId, cancellationToken);
                // A null push (no transfer service), UpToDate, NoManifest and NotConfigured all
                // report UpToDate.
                DaVinciResolveExportStatus status = push?.Status switch
                {
                    ResolveProjectPushStatus.Pushed => DaVinciResolveExportStatus.Exported,
                    ResolveProjectPushStatus.Conflict => DaVinciResolveExportStatus.Conflict,
                    ResolveProjectPushStatus.Failed => DaVinciResolveExportStatus.Failed,
                    _ => DaVinciResolveExportStatus.UpToDate,
                };
                return new(status, projectName, projectFilePath, push?.Failure);
            }

            // A changed stamp, a missing note or a missing file leads to a fresh export, which
            // repeats the foreign-file check.
            return await ExportAsync(shootingId, projectName, projectFilePath, note, cancellationToken);
        }
        finally { NoteGate.Release(); }
    }

    private async Task<DaVinciResolveExportResult> ExportAsync(Guid shootingId, string projectName, string projectFilePath, ResolveProjectSync? note, CancellationToken cancellationToken)
    {
        // Not what was noted last: the shooting's file holds a change another device sent,
        // and pushing Resolve's state would overwrite it.
        if (await IsForeignAsync(projectFilePath, note, cancellationToken))
        {
            LogProjectFileNewer(logger, shootingId);
            return new(DaVinciResolveExportStatus.ProjectFileNewer, projectName, projectFilePath, null);
        }

        // Resolve writes the project to projectFilePath; nothing is pushed or noted when this
        // fails.
        BridgeResult result = await bridge.ExportProjectAsync(new(projectName, projectFilePath), cancellationToken);
        if (result.Status is not BridgeStatus.Ok)
        {
            LogExportFailed(logger, DaVinciResolveBridge.FailureLevel(result.Status), shootingId, result.Status, result.Message);
            return new(MapExportStatus(result.Status), projectName, projectFilePath, result.Message);
        }
        // The cloud hash expected is the one noted before, so the push can detect a cloud file
        // this device never saw.
        ResolveProjectPushResult? push = await PushAsync(shootingId, projectName, projectFilePath, note?.CloudHash, cancellationToken);
        // The file is hashed after the export, so the next foreign check recognises it as this
        // device's own. Resolve's returned stamp is noted for the next backup's shortcut.
        await NoteExportAsync(shootingId, projectFilePath, CloudHashAfter(push, note?.CloudHash), result.ProjectModifiedAt, cancellationToken);
        // Queued on every successful export, whatever the push returned.
        await QueuePushAsync(shootingId, cancellationToken);
        return new(Export(push),
            projectName,
            projectFilePath,
            push?.Failure);
    }

    /// <summary>
    /// Without a transfer service the push is null and the export counts as Exported.
    /// </summary>
    private static DaVinciResolveExportStatus Export(ResolveProjectPushResult? push) => push?.Status switch
        {
            ResolveProjectPushStatus.Failed => DaVinciResolveExportStatus.Failed,
            ResolveProjectPushStatus.Conflict => DaVinciResolveExportStatus.Conflict,
            _ => DaVinciResolveExportStatus.Exported,
        };

    /// <summary>
    /// Returns null when there is no transfer service. Otherwise it always returns a result, since
    /// failures other than the caller's cancellation become Failed.
    /// </summary>
    private async Task<ResolveProjectPushResult?> PushAsync(Guid shootingId, string projectName, string projectFilePath, string? expectedCloudHash, CancellationToken cancellationToken)
    {
        if (transfer is null)
            return null;
        try
        {
            // The cloud path comes from the project name via ResolveProjectFile.RelativePathOf,
            // and expectedCloudHash is passed along for the conflict check.
            ResolveProjectPushResult result = await transfer.PushResolveProjectAsync(shootingId, projectFilePath, ResolveProjectFile.RelativePathOf(projectName), expectedCloudHash, cancellationToken);
            if (result.Status is ResolveProjectPushStatus.Conflict)
                LogPushConflict(logger, shootingId);
            else if (result.Status is ResolveProjectPushStatus.Failed)
                LogPushFailed(logger, shootingId, result.Failure);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogPushError(logger, ex, shootingId);
            // The exception message becomes the Failure text the caller puts in its result; the
            // hash is left null.
            return new(ResolveProjectPushStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// For example, noted cloud hash h1 and a push returning Pushed with h2 gives h2. NotConfigured
    /// gives null, and Conflict or Failed keep h1.
    /// </summary>
    private static string? CloudHashAfter(ResolveProjectPushResult? push, string? before) => push?.Status switch
    {
        ResolveProjectPushStatus.Pushed or ResolveProjectPushStatus.UpToDate => push.ProjectFileHash,
        ResolveProjectPushStatus.NoManifest or ResolveProjectPushStatus.NotConfigured => null,
        _ => before,
    };

    /// <summary>Whether the file is not what was noted last — a change this device has not yet seen.</summary>
    private async Task<bool> IsForeignAsync(string projectFilePath, ResolveProjectSync? note, CancellationToken cancellationToken)
        => File.Exists(projectFilePath)
            && note?.ProjectFileHash != await hasher.ComputeHashAsync(projectFilePath, bytesRead: null, cancellationToken);

    /// <summary>
    /// Does nothing without a backup queue. Otherwise it enqueues only when the AutoBackup setting
    /// enables it.
    /// </summary>
    private async Task QueuePushAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        if (backups is null) return;
        try
        {
            // The setting is read on each call, so a change applies without a restart.
            if (RemoteStorageDefaults.IsAutoBackupEnabled(await settings.GetValueAsync("AutoBackup", cancellationToken)))
                backups.Enqueue(shootingId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The caller's own cancellation still propagates; any other failure is only logged.
            LogPushNotQueued(logger, ex, shootingId);
        }
    }

    /// <summary>
    /// The note is replaced whole, so a stamp from an earlier export does not survive.
    /// </summary>
    private async Task NoteExportAsync(Guid shootingId, string projectFilePath, string? cloudHash, DateTimeOffset? projectModifiedAt, CancellationToken cancellationToken)
    {
        string projectFileHash;
        try { projectFileHash = await hasher.ComputeHashAsync(projectFilePath, bytesRead: null, cancellationToken); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogNoteFailed(logger, ex, shootingId);
            // No note is written. The old hash then differs from the exported file, so later
            // exports report ProjectFileNewer until an open takes the file in.
            return;
        }
        WriteNote(shootingId, new(projectFileHash, cloudHash, projectModifiedAt));
    }

    private void WriteNote(Guid shootingId, ResolveProjectSync note)
    {
        // Only IO and access errors are caught; others reach the caller while NoteGate is released
        // by its finally.
        try { ResolveProjectSync.Write(syncRoot, shootingId, note); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The export still went through; the next open takes the .drp over the local project.
            LogNoteFailed(logger, ex, shootingId);
        }
    }

    /// <summary>
    /// Unlisted bridge statuses map to Failed.
    /// </summary>
    private static DaVinciResolveExportStatus MapExportStatus(BridgeStatus status) => status switch
    {
        BridgeStatus.Ok => DaVinciResolveExportStatus.Exported,
        BridgeStatus.NotRunning => DaVinciResolveExportStatus.NotRunning,
        BridgeStatus.Busy => DaVinciResolveExportStatus.Busy,
        BridgeStatus.ScriptingUnavailable => DaVinciResolveExportStatus.ScriptingUnavailable,
        _ => DaVinciResolveExportStatus.Failed,
    };

    /// <inheritdoc />
    public async Task<ResolveReleaseResult> ReleaseOriginalsAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Without the local copy service nothing can be released, and all counts are zero.
        if (copies is null)
            return new(ResolveReleaseStatus.Unavailable, 0, 0, 0);
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        // Another device holding an unexpired editing lock keeps the originals.
        Guid? locker = context.Shooting.EditingLockHostId;
        if (locker is { } hostId && !HostIdentity.IsThisMachine(hostId)
            && !EditingLockDefaults.IsExpired(context.Shooting, DateTime.UtcNow))
            return new(ResolveReleaseStatus.Locked, 0, 0, 0);
        string homeFolder = Path.Combine(context.LibraryRoot, context.RelativeFolder);
        // Only originals whose proxy already lies here are released.
        List<ProxyClip> proxyClips = ProxyClipsOf(context, ClipsOf(context), homeFolder);
        // For example, five videos with originals here and proxies for three give three releasable
        // ids and two without proxy.
        List<Guid> releasable = [.. proxyClips.Where(clip => clip.OriginalHere).Where(clip => File.Exists(clip.ProxyPath)).Select(clip => clip.Asset.Id)];
        // Counts clips kept only for want of a proxy; it turns a Released result into
        // MissingProxies.
        int withoutProxy = proxyClips.Where(clip => clip.OriginalHere).Count() - releasable.Count;
        // Nothing is released when no clip qualifies; any clip lacking a proxy makes the status
        // MissingProxies rather than NothingToRelease.
        if (releasable.Count is 0)
            return new(withoutProxy > 0 ? ResolveReleaseStatus.MissingProxies : ResolveReleaseStatus.NothingToRelease, 0, 0, withoutProxy);

        // The copy service decides whether the files may go; a status not mapped below reports
        // NothingToRelease.
        LocalCopyReleaseResult released = await copies.ReleaseWhileEditingAsync(shootingId, releasable, cancellationToken);
        ResolveReleaseStatus status = released.Status switch
        {
            LocalCopyReleaseStatus.Released => withoutProxy > 0 ? ResolveReleaseStatus.MissingProxies : ResolveReleaseStatus.Released,
            LocalCopyReleaseStatus.NoRemoteStorage => ResolveReleaseStatus.NoRemoteStorage,
            LocalCopyReleaseStatus.NotFullyBackedUp => ResolveReleaseStatus.NotFullyBackedUp,
            _ => ResolveReleaseStatus.NothingToRelease,
        };
        LogOriginalsReleased(logger, shootingId, status, released.FilesDeleted, released.BytesFreed, withoutProxy);
        // Resolve reloads only when files were actually deleted, so it picks up the proxies
        // instead of offline originals.
        if (released.FilesDeleted > 0)
            await ReloadAsync(shootingId, ProjectOf(context).Name, cancellationToken);
        return new(status, released.FilesDeleted, released.BytesFreed, withoutProxy);
    }

    /// <summary>
    /// A failed reload is only logged; the release result stands.
    /// </summary>
    private async Task ReloadAsync(Guid shootingId, string projectName, CancellationToken cancellationToken)
    {
        BridgeResult result = await bridge.ReloadProjectAsync(projectName, cancellationToken);
        if (result.Status is not BridgeStatus.Ok)
            LogReloadFailed(logger, DaVinciResolveBridge.FailureLevel(result.Status), shootingId, result.Status, result.Message);
    }

    /// <summary>
    /// Only videos get proxies. A clip whose path ClipPathInShoot cannot place in the shooting is
    /// left out.
    /// </summary>
    private static List<ProxyClip> ProxyClipsOf(EditingContext context, IEnumerable<Asset> clips, string homeFolder)
        => [.. clips.OfType<Video>()
            .Select(video =>
            {
                string? clipPath = ResolveProxyFile.ClipPathInShoot(context.RelativeFolder, video.RelativePath);
                // OriginalHere is whether the file exists right now at the clip's full path.
                return clipPath is null ? null : new ProxyClip(video, clipPath, ResolveProxyFile.PathOf(homeFolder, clipPath), File.Exists(ClipPath(context, video)));
            })
            .OfType<ProxyClip>()];

    /// <summary>
    /// ClipPath is the clip's path within the shooting, and ProxyPath is where its proxy lies under
    /// the home folder.
    /// </summary>
    private sealed record ProxyClip(Video Asset, string ClipPath, string ProxyPath, bool OriginalHere);

    /// <summary>Fetches the proxies of the clips whose original is not here from the cloud storage.</summary>
    private async Task FetchProxiesAsync(Guid shootingId, string homeFolder, List<ProxyClip> proxyClips, CancellationToken cancellationToken)
    {
        // Only clips whose original is gone need a proxy from the cloud.
        List<string> missing = [.. proxyClips.Where(clip => !clip.OriginalHere).Select(clip => ResolveProxyFile.RelativePathOf(clip.ClipPath))];
        if (transfer is null || missing.Count is 0)
            return;
        try
        {
            // The count is how many files arrived; zero is not logged.
            int fetched = await transfer.FetchSideFilesAsync(shootingId, homeFolder, missing, cancellationToken);
            if (fetched > 0)
                LogProxiesFetched(logger, shootingId, fetched);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            LogProxiesNotFetched(logger, ex, shootingId);
        }
    }

    /// <summary>Queues the shooting for its proxies when an original here still has none.</summary>
    private async Task QueueProxiesAsync(Guid shootingId, List<ProxyClip> proxyClips, CancellationToken cancellationToken)
    {
        // Queues only when a proxy service exists and some original here still lacks its proxy.
        if (proxies is null || !proxyClips.Any(clip => clip.OriginalHere && !File.Exists(clip.ProxyPath)))
            return;
        try
        {
            // Errors other than the caller's cancellation are logged; the next open checks again.
            await proxies.BuildInTurnAsync(shootingId, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogProxiesNotQueued(logger, ex, shootingId);
        }
    }

    /// <summary>
    /// Written only when at least one proxy was fetched.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Fetched {Count} Resolve proxies of shooting {ShootingId} from the cloud storage.")]
    private static partial void LogProxiesFetched(ILogger logger, Guid shootingId, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve proxies of shooting {ShootingId} could not be fetched; clips without original and proxy stay offline in Resolve.")]
    private static partial void LogProxiesNotFetched(ILogger logger, Exception exception, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Shooting {ShootingId} could not be queued for its Resolve proxies; the next open queues it again.")]
    private static partial void LogProxiesNotQueued(ILogger logger, Exception exception, Guid shootingId);

    /// <summary>
    /// Logged after every attempt that reached the copy service, whatever its status.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Released the originals of shooting {ShootingId} for Resolve proxies: {Status}, {Files} files, {Bytes} bytes; {WithoutProxy} clips without proxy kept.")]
    private static partial void LogOriginalsReleased(ILogger logger, Guid shootingId, ResolveReleaseStatus status, int files, long bytes, int withoutProxy);

    [LoggerMessage(Message = "Resolve could not load the project of shooting {ShootingId} again after its originals left: {Status} {Message}")]
    private static partial void LogReloadFailed(ILogger logger, LogLevel level, Guid shootingId, BridgeStatus status, string? message);

    /// <inheritdoc />
    public Task<DaVinciResolveOpenResult> OpenForRenderAsync(Guid shootingId, CancellationToken cancellationToken = default)
        => OpenCoreAsync(shootingId, show: true, forRender: true, cancellationToken);

    /// <inheritdoc />
    public async Task<ResolveProjectLocation> LocateProjectAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // The folder returned is the shooting's home folder, alongside the render output folder.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        return new(ProjectOf(context).Name, Path.Combine(context.LibraryRoot, context.RelativeFolder), RenderOutputFolder(context));
    }

    /// <inheritdoc />
    public async Task<bool> HasRendersAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Unlike LinkRendersAsync, this does not check that the home folder exists.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        string folder = RenderOutputFolder(context);
        // Searches subfolders too; files the edited-version archive marks as superseded are not
        // counted.
        return Directory.Exists(folder)
            && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Any(path => RenderExtensions.Contains(Path.GetExtension(path)) && !Common.EditedVersionArchive.IsSuperseded(path));
    }

    /// <inheritdoc />
    public async Task<int> LinkRendersAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Returns how many videos changed, as counted by LinkRenderedVersionsAsync.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        return await LinkRenderedVersionsAsync(RenderOutputFolder(context), context, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IDisposable?> WatchRendersAsync(Guid shootingId, Action onRendersChanged, CancellationToken cancellationToken = default)
    {
        // Returns null when the output folder does not exist yet; the caller owns and disposes the
        // watcher.
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        string folder = RenderOutputFolder(context);
        return Directory.Exists(folder) ? new Render.RenderFolderWatcher(folder, onRendersChanged) : null;
    }

    /// <summary>The shooting's video and audio clips that have a path, are not trashed and are not of the excluded retention.</summary>
    private static List<Asset> ClipsOf(EditingContext context)
        => [.. context.Assets.Where(asset => asset is (Video or Audio) and { RelativePath: not null, TrashedAt: null, Retention: not AssetRetention.Archived })];

    /// <summary>
    /// Keeps only clips of type T whose file exists at its full path.
    /// </summary>
    private static List<string> ClipPaths<T>(EditingContext context, IEnumerable<Asset> clips) where T : Asset
        => [.. clips.OfType<T>().Select(asset => ClipPath(context, asset)).Where(File.Exists)];

    /// <summary>Links each video to the newest render named like it and unlinks a render that is gone; returns how many videos changed.</summary>
    private async Task<int> LinkRenderedVersionsAsync(string renderFolder, EditingContext context, CancellationToken cancellationToken)
    {
        // A missing home folder changes nothing and returns 0, so renders are not unlinked when
        // the library is absent.
        if (!Directory.Exists(Path.Combine(context.LibraryRoot, context.RelativeFolder)))
            return 0;

        // Renders are keyed by file name without extension, ignoring case. When several share a
        // stem, for example A001.mov and A001.mp4, the one written last wins.
        Dictionary<string, string> rendersByStem = (Directory.Exists(renderFolder)
                ? Directory.EnumerateFiles(renderFolder, "*", SearchOption.AllDirectories).Where(path => RenderExtensions.Contains(Path.GetExtension(path)) && !Common.EditedVersionArchive.IsSuperseded(path))
                : [])
            .GroupBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(File.GetLastWriteTimeUtc).First(), StringComparer.OrdinalIgnoreCase);

        // Two videos with the same name cannot tell which of them a render belongs to.
        HashSet<string> ambiguousStems = [.. context.Assets
            .Where(asset => asset is Video)
            .GroupBy(asset => asset.FileName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)];

        // Counts both newly linked and unlinked videos.
        int changed = 0;
        foreach (Video video in context.Assets.OfType<Video>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Videos whose name is shared with another video are skipped: neither linked nor
            // unlinked.
            if (ambiguousStems.Contains(video.FileName))
                continue;
            if (rendersByStem.TryGetValue(video.FileName, out string? renderPath))
            {
                // A render whose hash matches the linked version is already linked and costs no
                // write.
                string renderHash = await hasher.ComputeHashAsync(renderPath, null, cancellationToken);
                if (renderHash == video.EditedContentHash)
                    continue;

                // Stored relative to the library root with forward slashes, whatever the platform
                // separator.
                string relativePath = Path.GetRelativePath(context.LibraryRoot, renderPath).Replace('\\', '/');
                // The current edited version is archived before the link moves on.
                await Common.EditedVersionArchive.KeepSupersededAsync(video, renderHash, relativePath, context.LibraryRoot, hasher, logger, cancellationToken);
                await locations.SetEditedVersionAsync(video.Id, renderHash, relativePath, cancellationToken);
                changed++;
                // Thumbnail and preview are generated for the new render's hash after the link is
                // saved.
                await thumbnails.GenerateAsync(renderPath, AssetMediaType.Video, renderHash, cancellationToken);
                await thumbnails.GeneratePreviewAsync(renderPath, AssetMediaType.Video, renderHash, cancellationToken);
            }
            else if (video.EditedContentHash is not null)
            {
                // No render found, but a link exists: the link is cleared, even when the output
                // folder itself is missing.
                await locations.SetEditedVersionAsync(video.Id, null, null, cancellationToken);
                changed++;
            }
        }

        return changed;
    }

    /// <summary>The file types a render comes back as.</summary>
    internal static readonly HashSet<string> RenderExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mov", ".mp4", ".mxf", ".m4v" };

    /// <summary>
    /// Case-sensitive on Linux and case-insensitive elsewhere, matching how these systems usually
    /// compare file names.
    /// </summary>
    private static readonly StringComparer FilePathComparer =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Static, so it serialises note work across every instance in the process, not only within
    /// one.
    /// </summary>
    private static readonly SemaphoreSlim NoteGate = new(1, 1);

    private async Task<EditingContext> LoadContextAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        Shooting shooting = await shootings.GetByIdAsync(shootingId, cancellationToken) ?? throw new InvalidOperationException($"Shooting {shootingId} was not found.");
        IReadOnlyList<Asset> all = await assets.QueryAsync(new Core.Catalog.AssetQuery { ShootingId = shootingId }, cancellationToken);
        // The library root is picked from the configured roots using the assets' relative paths.
        string library = Core.Ingest.Files.LibraryRoots.Of(await settings.GetLibraryRootsAsync(cancellationToken), all.Select(asset => asset.RelativePath));
        // The folder comes back with forward slashes and is turned to the platform separator
        // before any path is joined.
        string folder = LibraryPathBuilder.ShootingRelativeFolder(all, shooting).Replace('/', Path.DirectorySeparatorChar);
        // WorkingRoot is made absolute here; LibraryRoot and the folder keep the form they were
        // built in.
        return new(shooting, all, library, Path.GetFullPath(Path.Combine(library, folder)), folder);
    }

    /// <summary>
    /// RelativePath is dereferenced without a check; each caller filters out assets without a path
    /// first.
    /// </summary>
    private static string ClipPath(EditingContext context, Asset asset)
        => Path.GetFullPath(Path.Combine(AssetRoot(context, asset), asset.RelativePath!));

    /// <summary>
    /// Assets in Working resolve against WorkingRoot, falling back to the library root when it is
    /// null; all others use the library root.
    /// </summary>
    private static string AssetRoot(EditingContext context, Asset asset)
        => asset.StorageLocation == StorageLocation.Working ? context.WorkingRoot ?? context.LibraryRoot : context.LibraryRoot;

    /// <summary>
    /// The project file sits in a Resolve folder under the home folder, named after the project.
    /// </summary>
    private static string ProjectFilePath(string homeFolder, string projectName) => Path.Combine(homeFolder, ProjectFolderName, projectName + ProjectExtension);

    /// <summary>
    /// Same name and path as OpenCoreAsync builds, so every entry point addresses the same .drp.
    /// </summary>
    private static ProjectLocation ProjectOf(EditingContext context)
    {
        string homeFolder = Path.Combine(context.LibraryRoot, context.RelativeFolder);
        string project = new DirectoryInfo(homeFolder).Name;
        return new(project, ProjectFilePath(homeFolder, project));
    }

    /// <summary>
    /// The same folder OpenCoreAsync hands the bridge as its output folder.
    /// </summary>
    private static string RenderOutputFolder(EditingContext context)
        => Path.Combine(context.LibraryRoot, context.RelativeFolder, OutputFolderName, ResolveSubfolderName);

    /// <summary>
    /// Bin names given to Resolve for clips; material bins take theirs from MaterialDefaults.
    /// </summary>
    public const string FootageBinName = "Footage";
    public const string AudioBinName = "Audio";

    public const string OutputFolderName = "Output";
    public const string ResolveSubfolderName = "Resolve";
    /// <summary>
    /// Shares the value of ResolveSubfolderName, but sits directly under the home folder, while the
    /// render folder sits under Output.
    /// </summary>
    public const string ProjectFolderName = "Resolve";
    public const string ProjectExtension = ".drp";
}
