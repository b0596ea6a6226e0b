using System.IO;
using ZalviRel.Core.Archive;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Archive;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// Resolves absolute local paths for a shooting's assets, crossing the library
/// row's storage location where needed. Shared by the shooting transfer
/// (<see cref="ShootingTransferService"/>) and the Google Drive backup
/// (<c>GoogleDriveBackupService</c>), so the location rules live once.
/// </summary>
internal static class AssetLocations
{
	/// <summary>
	/// The connected archive drives, probed only when some asset would need one —
	/// scanning every configured target is too slow to do unconditionally.
	/// 
	/// <para>
	/// The drives are resolved once, however many assets need them, and the
	/// result is indexed per asset.
	/// </para>
	/// </summary>
	public static async Task<IReadOnlyList<ArchiveDrive>> ConnectedDrivesAsync(
		IEnumerable<Asset> shootingAssets, IArchiveDriveScanner archiveDrives, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(archiveDrives);


		// Any stops at the first archive asset. With none, the scanner is never called and an
		// empty list is returned.
		return shootingAssets.Any(asset => asset.StorageLocation == StorageLocation.Archive)
			? await archiveDrives.GetConnectedTargetsAsync(cancellationToken)
			: [];
	}

	/// <summary>
	/// The asset's absolute local path, or null when its location isn't resolved
	/// locally — a working-folder asset with no configured working folder, or an
	/// archive drive that isn't named or not connected. <paramref name="workingRoot"/>
	/// is the configured working folder; archive drives resolve through their
	/// connected roots, everything else through the library roots.
	/// </summary>
	public static string? Resolve(Asset asset, IReadOnlyList<ArchiveDrive> connectedDrives,
		IReadOnlyList<string> libraryRoots, string? workingRoot)
	{
		ArgumentNullException.ThrowIfNull(asset);
		ArgumentNullException.ThrowIfNull(connectedDrives);

		// A missing relative path yields null whatever the location, before any root is looked at.
		if (asset.RelativePath is null)
        {
			return null;
		}

		if (asset.StorageLocation is StorageLocation.Working)
        {
			// A blank or whitespace-only working folder counts as unconfigured.
			return string.IsNullOrWhiteSpace(workingRoot) 
				? null 
				: Path.Combine(workingRoot, asset.RelativePath);
		}

		if (asset.StorageLocation is StorageLocation.Archive)
        {
			// An asset whose target isn't among the connected drives gets no root and so resolves
			// to null.
			var root = connectedDrives
                .FirstOrDefault(drive => drive.TargetId == asset.ArchiveTargetId)
                ?.RootPath;

			return root is null 
				? null 
				: Path.Combine(root, asset.RelativePath);
		}
		
		// Every location other than Working and Archive resolves through the library roots.
		return LibraryRoots.Combine(libraryRoots, asset.RelativePath);
	}

	/// <summary>
	/// Every absolute local path for the given assets: each media file plus its
	/// sidecar, where present.
	/// </summary>
	public static List<string> FilesOf(IEnumerable<Asset> leftOut,
		IReadOnlyList<ArchiveDrive> connectedDrives, IReadOnlyList<string> libraryRoots, string? workingRoot)
	{
		var files = new List<string>();

		foreach (var asset in leftOut)
		{
			var path = Resolve(asset, connectedDrives, libraryRoots, workingRoot);

			// Assets that don't resolve are skipped, so the list can hold fewer media files than
			// there are assets. Each resolved one adds its media file plus any sidecar.
			if (path is not null)
            {
				files.AddRange(MediaSidecars.WithSidecars(path));
			}
		}

		return files;
	}

	/// <summary>
	/// The shooting's version folder per the library's structure rules (<see cref="LibraryPathBuilder"/>),
	/// under the matching library root.
	/// </summary>
	public static string ShootingFolder(IReadOnlyList<string> libraryRoots,
		IReadOnlyList<Asset> shootingAssets, Shooting shooting)
	{
		var root = LibraryRoots.Of(libraryRoots, shootingAssets.Select(asset => asset.RelativePath));

		// Forward slashes in the relative folder become the platform separator, which changes
		// nothing where that separator is already '/'.
		return Path.Combine(root,
			LibraryPathBuilder.ShootingRelativeFolder(shootingAssets, shooting).Replace('/', Path.DirectorySeparatorChar));
	}

	/// <summary>
	/// The media file's XMP sidecar, when one sits next to it.
	/// </summary>
	public static string? FindSidecar(string mediaPath) => MediaSidecars.FindXmp(mediaPath);
}
