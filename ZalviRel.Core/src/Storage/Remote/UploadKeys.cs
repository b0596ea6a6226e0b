namespace ZalviRel.Core.Storage.Remote;

/// <summary>
/// Object-key constants of the upload inbox.
/// </summary>
public static class UploadKeys
{
	/// <summary>
	/// Keys under this prefix sit outside catalogs/, so catalog-sandboxed resolution can never
	/// reach them.
	/// </summary>
	public const string Prefix = "inbox/";

	/// <summary>
	/// Object key of an upload item: <c>inbox/{32-hex}</c>, where the 32 hex characters are
	/// the item id.
	/// </summary>
	public static string ObjectKey(Guid itemId) => $"{Prefix}{itemId:N}";
}
