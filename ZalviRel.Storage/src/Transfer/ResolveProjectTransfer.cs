using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.ResolveProject;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The cloud storage's gate for a shooting's Resolve project (<c>*.drp</c>): push, fetch, and
/// fetching the extras (raw media and AVCHD that accompany a project). The shooting's manifest is
/// the control point throughout — the project entry's hash is what the push guards and what a
/// pulled copy is checked against. A shooting whose manifest holds no project entry has never had one
/// pushed.
/// </summary>
public sealed partial class ResolveProjectTransfer : IResolveProjectTransfer
{
    private readonly IRemoteStorage storage;
    private readonly IShootingRepository shootings;
    private readonly IContentHasher hasher;
    private readonly TransferPrimitives primitives;
    private readonly ILogger logger;

    public ResolveProjectTransfer(
        IRemoteStorage storage,
        IShootingRepository shootings,
        IContentHasher hasher,
        ILogger logger)
    {
        this.storage = storage;
        this.shootings = shootings;
        this.hasher = hasher;
        this.logger = logger;
        this.primitives = new TransferPrimitives(storage, hasher, logger);
    }

    /// <summary>Uploads the project, and folds its entry into the shooting's manifest.</summary>
    public async Task<ResolveProjectPushResult> PushResolveProjectAsync(
        Guid shootingId,
        string projectFilePath,
        string relativePath,
        string? expectedCloudHash,
        CancellationToken cancellationToken = default)
    {
        if (!ResolveProjectFile.IsProjectFile(relativePath))
        {
            throw new ArgumentException($"'{relativePath}' is not a project file path (Resolve/<name>.drp).", nameof(relativePath));
        }

        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.NotConfigured, null, null);
        }

        string manifestKey = RemoteStorageDefaults.ShootingManifestKey(shootingId);
        ShootingManifest? manifest = await primitives.TryReadManifestAsync(manifestKey, cancellationToken);
        if (manifest is null)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.NoManifest, null, null);
        }

        // What this machine hashes over its local file decides whether there is anything to send
        // at all — the long part, after which the guards below are instant.
        string hash;
        try
        {
            hash = await hasher.ComputeHashAsync(projectFilePath, cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.Failed, null, exception.Message);
        }

        // The cloud already holds these exact bytes, so nothing is uploaded and the manifest is
        // left alone.
        if (ProjectFileOf(manifest)?.ContentHash == hash)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.UpToDate, hash, null);
        }

        string? cloudHash = ProjectFileOf(manifest)?.ContentHash;
        // With no project entry in the cloud this is a first push and any expected hash passes.
        // Once an entry exists, a null expectedCloudHash always conflicts.
        if (cloudHash is not null && cloudHash != expectedCloudHash)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.Conflict, null, null);
        }

        // Captured before the upload, so the backup stamp is the time the push began, not when it
        // finished.
        DateTime now = DateTime.UtcNow;
        List<ShootingTransferFailure> failures = [];
        List<ShootingManifestArtefact> uploaded = await primitives.UploadFilesAsync(
            [(relativePath, projectFilePath)], failures, new Lock(), cancellationToken);
        if (failures.Count > 0)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.Failed, null, failures[0].Message);
        }

        // The hash recorded by the upload replaces the local one. The re-read below and the
        // manifest entry both compare against what was actually sent.
        hash = uploaded[0].ContentHash;

        // Between the hash and the write, another machine may have pushed. Its entry must not be
        // overwritten silently.
        ShootingManifest? current = await primitives.TryReadManifestAsync(manifestKey, cancellationToken);
        if (current is null)
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.NoManifest, null, null);
        }

        if (ProjectFileOf(current)?.ContentHash is { } currentHash)
        {
            if (currentHash == hash)
            {
                return new ResolveProjectPushResult(ResolveProjectPushStatus.UpToDate, hash, null);
            }

            if (currentHash != expectedCloudHash)
            {
                return new ResolveProjectPushResult(ResolveProjectPushStatus.Conflict, null, null);
            }
        }

        // A shooting whose editing lock is held by another machine is not written to.
        Shooting? shooting = await shootings.GetByIdAsync(shootingId, cancellationToken);
        // A lock with an owner but no host id counts as held by another machine. Only a lock
        // recorded for this machine, or no lock at all, lets the write through.
        if (shooting?.EditingLockOwner is not null
            && (shooting.EditingLockHostId is not { } holder || !HostIdentity.IsThisMachine(holder)))
        {
            return new ResolveProjectPushResult(ResolveProjectPushStatus.Conflict, null, null);
        }

        ShootingManifest updated = current with
        {
            Artefacts = [.. current.Artefacts.Where(entry => !ResolveProjectFile.IsProjectFile(entry.RelativePath)), .. uploaded],
            PushedAtUtc = DateTime.UtcNow
        };
        await storage.WriteTextAsync(manifestKey, JsonSerializer.Serialize(updated, TransferPrimitives.ManifestJson), cancellationToken);

        // The project is backed up in the cloud storage now; a failure to stamp this on the
        // shooting is only logged.
        try
        {
            // Uses CancellationToken.None because the manifest is already written. Cancelling here
            // would only leave the shooting unstamped.
            await shootings.SetResolveBackedUpAsync(shootingId, now, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogResolveBackupNotStamped(shootingId, exception);
        }

        return new ResolveProjectPushResult(ResolveProjectPushStatus.Pushed, hash, null);
    }

    /// <summary>Writes the project to <paramref name="projectFilePath"/>, verified.</summary>
    public async Task<ResolveProjectFetchResult> FetchResolveProjectAsync(
        Guid shootingId,
        string projectFilePath,
        string? knownHash,
        CancellationToken cancellationToken = default)
    {
        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return new ResolveProjectFetchResult(ResolveProjectFetchStatus.NotConfigured, null);
        }

        string manifestKey = RemoteStorageDefaults.ShootingManifestKey(shootingId);
        ShootingManifest? manifest = await primitives.TryReadManifestAsync(manifestKey, cancellationToken);
        if (ProjectFileOf(manifest) is not { } entry)
        {
            return new ResolveProjectFetchResult(ResolveProjectFetchStatus.NotInCloud, null);
        }

        string cloudHash = entry.ContentHash;
        bool existsLocally = File.Exists(projectFilePath);
        // Trusts the caller's known hash without rehashing. Only the file's existence is checked.
        if (cloudHash == knownHash && existsLocally)
        {
            return new ResolveProjectFetchResult(ResolveProjectFetchStatus.Unchanged, cloudHash);
        }

        if (existsLocally && await hasher.ComputeHashAsync(projectFilePath, cancellationToken: cancellationToken) == cloudHash)
        {
            // The local file already matches the cloud, so nothing is written. It is still
            // reported as Fetched, with the cloud hash.
            return new ResolveProjectFetchResult(ResolveProjectFetchStatus.Fetched, cloudHash);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(projectFilePath)!);
        // The download lands beside the project first, so a failed or cancelled fetch never leaves
        // a partial file at the project path.
        string partialPath = projectFilePath + ".ingestpart";
        await primitives.FetchVerifiedAsync(cloudHash, partialPath, $"'{entry.RelativePath}'", cancellationToken: cancellationToken);

        try
        {
            // The previous version is kept as a timestamped copy rather than being dropped.
            // The timestamp is local time.
            if (File.Exists(projectFilePath))
            {
                // Swaps the verified download in and moves the old project to a version copy path,
                // in one call.
                File.Replace(partialPath, projectFilePath, ResolveProjectFile.VersionCopyPath(projectFilePath, DateTime.Now));
            }
            else
            {
                File.Move(partialPath, projectFilePath);
            }
        }
        catch
        {
            // The partial file is removed on any failure, and the exception is still passed on.
            FileCleanup.TryDelete(partialPath);
            throw;
        }

        return new ResolveProjectFetchResult(ResolveProjectFetchStatus.Fetched, cloudHash);
    }

    /// <summary>Writes the given files (a project's raw media and AVCHD) to their place in the shooting's folder, verified.</summary>
    public async Task<int> FetchSideFilesAsync(
        Guid shootingId,
        string shootFolder,
        IReadOnlyCollection<string> relativePaths,
        CancellationToken cancellationToken = default)
    {
        // An empty request returns 0 without contacting storage.
        if (relativePaths.Count == 0 || !(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return 0;
        }

        ShootingManifest? manifest = await primitives.TryReadManifestAsync(RemoteStorageDefaults.ShootingManifestKey(shootingId), cancellationToken);
        if (manifest is null)
        {
            return 0;
        }

        // Matching is ordinal, so paths must match the manifest's case exactly. Requested paths
        // missing from the manifest are skipped silently.
        HashSet<string> wanted = relativePaths.ToHashSet(StringComparer.Ordinal);
        int fetched = 0;
        foreach (ShootingManifestArtefact entry in manifest.Artefacts.Where(entry => wanted.Contains(entry.RelativePath)))
        {
            // Runs before any path is built, so an entry pointing outside the shooting folder
            // stops the loop before anything is written.
            TransferPrimitives.EnsureInsideShootingFolder(shootingId, entry.RelativePath);
            string localPath = Path.Combine(shootFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // Only the size is compared. A same-sized local file with different content is kept
            // and not fetched.
            bool alreadyHere = File.Exists(localPath) && new FileInfo(localPath).Length == entry.SizeBytes;
            if (alreadyHere)
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            string partialPath = localPath + ".ingestpart";
            await primitives.FetchVerifiedAsync(entry.ContentHash, partialPath, $"'{entry.RelativePath}'", cancellationToken: cancellationToken);
            // Overwrites whatever is at the target, including a file of the wrong size.
            File.Move(partialPath, localPath, true);
            fetched++;
        }

        return fetched;
    }

    /// <summary>
    /// Returns the first project entry only. The push keeps there from being more than one.
    /// </summary>
    private static ShootingManifestArtefact? ProjectFileOf(ShootingManifest? manifest) =>
        manifest?.Artefacts.FirstOrDefault(entry => ResolveProjectFile.IsProjectFile(entry.RelativePath));

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The Resolve project of shooting {ShootingId} is in the cloud storage, but the backup could not be stamped on the shooting.")]
    private partial void LogResolveBackupNotStamped(Guid shootingId, Exception exception);
}
