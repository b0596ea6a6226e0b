using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Media.Publishing;

/// <summary>
/// Resolves which derivative of an asset is published: the edited one when
/// the asset was exported, otherwise the developed look or the master.
/// </summary>
public static class PublishedSource
{
	/// <summary>
	/// Gets the content hash of the derivative to publish.
	/// </summary>
	/// <param name="asset">The asset.</param>
	/// <returns>The exported image's content hash; otherwise the look's
	/// derivative content hash; otherwise the master's.</returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="asset"/> is <see langword="null"/>.
	/// </exception>
	public static string? ContentHash(Asset asset)
	{
		ArgumentNullException.ThrowIfNull(asset);
		return HasExport(asset) ? asset.EditedContentHash
			: FromLook(asset) ? asset.LookContentHash
			: asset.ContentHash;
	}

	/// <summary>
	/// Gets a value indicating whether the derivative to publish is the
	/// developed look rather than the master.
	/// </summary>
	/// <param name="asset">The asset.</param>
	/// <returns><see langword="true"/> when the asset has a developed look
	/// and no edited export to publish instead of it.</returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="asset"/> is <see langword="null"/>.
	/// </exception>
	public static bool FromLook(Asset asset)
	{
		ArgumentNullException.ThrowIfNull(asset);
		// Videos never publish from a look, even when a look hash is recorded, so a video without
		// an export always falls back to its master.
		return !HasExport(asset) && asset.LookContentHash is not null
			&& asset is not Video;
	}

	/// <summary>
	/// Gets the library-relative path of the derivative to publish.
	/// </summary>
	/// <param name="asset">The asset.</param>
	/// <returns>The exported image's path; otherwise the master's.</returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="asset"/> is <see langword="null"/>.
	/// </exception>
	public static string? RelativePath(Asset asset)
	{
		ArgumentNullException.ThrowIfNull(asset);
		// A look changes only the content hash, not the path, so a look-backed asset still
		// publishes under the master's path.
		return HasExport(asset) ? asset.EditedRelativePath
			: asset.RelativePath;
	}

	/// <summary>
	/// Gets the storage location of the derivative's underlying file.
	/// </summary>
	/// <param name="asset">The asset.</param>
	/// <returns>The export's location — the developed output is filed in
	/// <c>Home</c> — otherwise the asset's own.</returns>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="asset"/> is <see langword="null"/>.
	/// </exception>
	public static StorageLocation StorageLocation(Asset asset)
	{
		ArgumentNullException.ThrowIfNull(asset);
		// An export whose asset sits in Working reports Home, since the developed output is filed
		// there; without an export, or in any other location, the asset's own location is returned
		// unchanged.
		return !HasExport(asset) || asset.StorageLocation != Enums.Assets.StorageLocation.Working
			? asset.StorageLocation : Enums.Assets.StorageLocation.Home;
	}

	/// <summary>
	/// Both the edited hash and path must be set; with only one of them the asset is treated as
	/// unexported, so hash, path and location all fall back together.
	/// </summary>
	private static bool HasExport(Asset asset)
		=> asset.EditedContentHash is not null
			&& asset.EditedRelativePath is not null;
}
