/*
 * Declares the contracts the app uses for external editors (Capture One, DaVinci Resolve and a
 * generic launcher), removable-device watching, ingest and media work, and gives two do-nothing
 * implementations for the editor launcher and the device watcher. The Resolve editing service
 * addresses work by shooting id, while the bridge beneath it addresses Resolve projects by name.
 * Ingest runs as a scan whose result is then passed to an import or an offline copy. Thumbnails,
 * previews and proxies are looked up by content hash, the string that IContentHasher produces.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Models.Devices;

namespace ZalviRel.Interfaces.Editing
{
    /// <summary>
    /// Stands in where no editor can be launched: it reports no support and refuses every open, so
    /// callers get false from both members.
    /// </summary>
    public sealed class NullEditorLauncher : IEditorLauncher
    {
        public bool IsSupported => false;

        /// <summary>
        /// Returns false for any path, null included, without touching the file system.
        /// </summary>
        public bool TryOpen(string filePath) => false;
    }
}
namespace ZalviRel.Interfaces.Devices
{
    /// <summary>
    /// A watcher that never sees a device.
    /// </summary>
    public sealed class NullRemovableDeviceWatcher : IRemovableDeviceWatcher
    {
        /// <summary>
        /// One shared empty array, set at construction and never replaced, so Devices stays empty
        /// for the object's whole life.
        /// </summary>
        public IReadOnlyList<RemovableDevice> Devices { get; } = Array.Empty<RemovableDevice>();

        /// <summary>
        /// The empty add and remove accessors drop every handler, so subscribing keeps no reference
        /// and nothing is ever raised; removing a handler that was never stored is harmless.
        /// </summary>
        public event EventHandler<RemovableDeviceEventArgs>? DeviceConnected
        {
            add { }
            remove { }
        }

        public event EventHandler<RemovableDeviceEventArgs>? DeviceDisconnected
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Start and Dispose both do nothing, so they may be called in any order and any number of
        /// times.
        /// </summary>
        public void Start()
        {
        }
        public void Dispose()
        {
        }
    }
}
namespace ZalviRel.Interfaces.Devices
{
    /// <summary>
    /// Extends IDisposable, so whoever owns a watcher releases it by disposing it.
    /// </summary>
    public interface IRemovableDeviceWatcher : IDisposable
    {
        IReadOnlyList<RemovableDevice> Devices { get; }
        event EventHandler<RemovableDeviceEventArgs>? DeviceConnected;
        event EventHandler<RemovableDeviceEventArgs>? DeviceDisconnected;
        void Start();
    }
}
namespace ZalviRel.Interfaces.Editing
{
    public interface ICaptureOneEditingService
    {
        /// <summary>
        /// OpenAsync and MoveBackToLibraryAsync report through the same WorkingMoveProgress type;
        /// progress defaults to null, so callers may pass none.
        /// </summary>
        Task<CaptureOneOpenResult> OpenAsync(Guid shootingId, bool includeAllAssets, IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default);
        Task<int> MoveBackToLibraryAsync(Guid shootingId, IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default);
        Task<bool> IsWorkingMoveEnabledAsync(CancellationToken cancellationToken = default);
        Task<bool> HasExportsAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<int> LinkExportsAsync(Guid shootingId, CancellationToken cancellationToken = default);
        /// <summary>
        /// The callback takes no arguments, so a listener has to query the exports again itself,
        /// for example through HasExportsAsync or LinkExportsAsync; the caller owns the returned
        /// handle and disposes it.
        /// </summary>
        Task<IDisposable> WatchExportsAsync(Guid shootingId, Action onExportsChanged, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Editing
{
    public interface IDaVinciResolveBridge
    {
        /// <summary>
        /// Seven of the bridge members answer with a BridgeResult, so callers read every project
        /// operation from one shape; DetectSetupAsync and EnableExternalScripting return their own
        /// types.
        /// </summary>
        Task<BridgeResult> EnsureProjectAsync(BridgeRequest request, CancellationToken cancellationToken = default);
        /// <summary>Puts a Resolve project on a new name, as its shooting's folder was renamed.</summary>
        Task<BridgeResult> RenameProjectAsync(string oldName, string newName, CancellationToken cancellationToken = default);
        Task<BridgeResult> ReadMarksAsync(string projectName, CancellationToken cancellationToken = default);
        Task<BridgeResult> GetProjectModifiedAsync(string projectName, CancellationToken cancellationToken = default);
        Task<BridgeResult> ExportProjectAsync(BridgeExportRequest request, CancellationToken cancellationToken = default);
        Task<BridgeResult> ReloadProjectAsync(string projectName, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike its neighbours it takes no project name, only the list of fonts that changed.
        /// </summary>
        Task<BridgeResult> RefreshMaterialsAsync(IReadOnlyList<string> changedFonts, CancellationToken cancellationToken = default);
        /// <summary>The Python and scripting paths found on this machine, Resolve's scripting switch and a live connection check.</summary>
        Task<ResolveSetup> DetectSetupAsync(CancellationToken cancellationToken = default);
        /// <summary>Turns on Resolve's external scripting in its preference files.</summary>
        ResolveScriptingSwitch EnableExternalScripting();
    }
}
namespace ZalviRel.Interfaces.Editing
{
    /// <summary>
    /// Each member is keyed by a shooting id rather than a Resolve project name.
    /// </summary>
    public interface IDaVinciResolveEditingService
    {
        Task<DaVinciResolveOpenResult> OpenAsync(Guid shootingId, bool includeAllAssets, CancellationToken cancellationToken = default);
        Task<bool> HasRendersAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<int> LinkRendersAsync(Guid shootingId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Follows the same pattern as WatchExportsAsync: a callback with no arguments and a
        /// disposable handle held by the caller.
        /// </summary>
        Task<IDisposable> WatchRendersAsync(Guid shootingId, Action onRendersChanged, CancellationToken cancellationToken = default);
        Task<Core.Editing.Resolve.Marks.ResolveMarksResult> SyncMarksAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<DaVinciResolveExportResult> ExportProjectAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<DaVinciResolveExportResult> BackUpProjectAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<DaVinciResolveOpenResult> OpenForRenderAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<Core.Editing.Resolve.Render.ResolveProjectLocation> LocateProjectAsync(Guid shootingId, CancellationToken cancellationToken = default);
        Task<Core.Editing.Resolve.Proxies.ResolveReleaseResult> ReleaseOriginalsAsync(Guid shootingId, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Editing
{
    /// <summary>
    /// IsSupported lets a caller hide the option up front; TryOpen reports a failed launch with
    /// false.
    /// </summary>
    public interface IEditorLauncher
    {
        bool IsSupported { get; }
        bool TryOpen(string filePath);
    }
}
namespace ZalviRel.Interfaces.Ingest
{
    public interface ICaptureMetadataBackfillService
    {
        /// <summary>
        /// Takes no input beyond cancellation and answers with a count.
        /// </summary>
        Task<int> BackfillAsync(CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Ingest
{
    public interface IContentHasher
    {
        /// <summary>
        /// Hashes come back as strings, and progress is reported as a running long, named bytesRead
        /// here and bytesCopied for the copying variant.
        /// </summary>
        Task<string> ComputeHashAsync(string filePath, IProgress<long>? bytesRead = null, CancellationToken cancellationToken = default);
        Task<string> CopyAndComputeHashAsync(string sourcePath, string targetPath, IProgress<long>? bytesCopied = null, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Ingest
{
    /// <summary>
    /// Receives the discovered files as one list, then each scanned item on its own together with
    /// whether a thumbnail exists for it.
    /// </summary>
    public interface IIngestScanObserver
    {
        void FilesDiscovered(IReadOnlyList<Core.Ingest.Scan.IngestSourceFile> files);
        void ItemScanned(Core.Ingest.Scan.IngestScanItem item, bool thumbnailAvailable);
    }
}
namespace ZalviRel.Interfaces.Ingest
{
    public interface IIngestService
    {
        /// <summary>
        /// The observer and progress are optional, and offline defaults to false.
        /// </summary>
        Task<Core.Ingest.Scan.IngestScanResult> ScanAsync(string sourceRoot, IProgress<Core.Ingest.IngestProgress>? progress = null, IIngestScanObserver? observer = null, bool offline = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// Consumes a finished scan result, so ScanAsync must come first; sources are copied unless
        /// moveSourceFiles is true, and analysis is queued unless queueAnalysis is false.
        /// </summary>
        Task<Core.Ingest.IngestResult> ImportAsync(Core.Ingest.Scan.IngestScanResult scan, Guid shootingId, bool moveSourceFiles = false, bool queueAnalysis = true, IProgress<Core.Ingest.IngestProgress>? progress = null, CancellationToken cancellationToken = default);
        /// <summary>Copies the new files into a batch of the offline folder; nothing enters the catalog.</summary>
        Task<Core.Ingest.IngestResult> CopyOfflineAsync(Core.Ingest.Scan.IngestScanResult scan, IProgress<Core.Ingest.IngestProgress>? progress = null, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Media
{
    public interface ICaptureMetadataExtractor
    {
        Task<Core.Media.CaptureMetadata> ExtractAsync(string sourcePath, Core.Enums.Assets.AssetMediaType mediaType, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Media
{
    public interface IThumbnailService
    {
        /// <summary>
        /// Null means nothing is cached for that hash; GenerateAsync and GetOrCreateAsync are the
        /// members that can produce an image.
        /// </summary>
        string? TryGetCachedPath(string contentHash);
        /// <summary>True when the file behind the hash was found to be a format no renderer reads.</summary>
        bool IsUnsupported(string contentHash);
        Task<string?> GenerateAsync(string sourcePath, Core.Enums.Assets.AssetMediaType mediaType, string contentHash, CancellationToken cancellationToken = default);
        /// <summary>
        /// contentHash is optional, so a caller that already knows the hash may pass it.
        /// </summary>
        Task<string?> GetOrCreateAsync(Core.Models.Assets.Asset asset, string? contentHash = null, CancellationToken cancellationToken = default);
        string? TryGetCachedPreviewPath(string contentHash);
        Task<string?> GeneratePreviewAsync(string sourcePath, Core.Enums.Assets.AssetMediaType mediaType, string contentHash, CancellationToken cancellationToken = default);
        Task<string?> GetOrCreatePreviewAsync(Core.Models.Assets.Asset asset, string? contentHash = null, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Media
{
    public interface IVideoProbeService
    {
        /// <summary>Null when ffprobe cannot read the file.</summary>
        Task<Core.Media.Videos.VideoProbe?> ProbeAsync(string sourcePath, CancellationToken cancellationToken = default);
        /// <summary>The container's duration alone; null when it cannot be read.</summary>
        Task<TimeSpan?> ProbeDurationAsync(string sourcePath, CancellationToken cancellationToken = default);
    }
}
namespace ZalviRel.Interfaces.Media
{
    public interface IVideoProxyService
    {
        /// <summary>
        /// Both the state and the artifact paths are looked up by content hash, while Enqueue takes
        /// the whole asset.
        /// </summary>
        Core.Enums.Media.ProxyState GetState(string contentHash);
        string? TryGetArtifactPath(string contentHash, Core.Enums.Media.ProxyArtifact artifact);
        void Enqueue(Core.Models.Assets.Asset asset);
        /// <summary>
        /// The callback receives a string, and the returned handle is disposed by the subscriber.
        /// </summary>
        IDisposable Subscribe(Action<string> onCompleted);
    }
}
namespace ZalviRel.Interfaces.Media
{
    public interface IVideoSplitService
    {
        /// <summary>
        /// Unless told otherwise, the source is kept, since sourceRetention defaults to Keep.
        /// </summary>
        Task<Core.Media.Videos.VideoSplitResult> SplitAsync(Guid sourceAssetId, IReadOnlyList<Core.Media.Videos.SplitSegment> segments, Core.Enums.Assets.AssetRetention sourceRetention = Core.Enums.Assets.AssetRetention.Keep, IProgress<Core.Media.Videos.VideoSplitProgress>? progress = null, CancellationToken cancellationToken = default);
        Task<Core.Media.Videos.VideoProbe?> ProbeAsync(Guid sourceAssetId, CancellationToken cancellationToken = default);
    }
}
