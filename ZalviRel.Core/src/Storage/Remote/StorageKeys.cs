namespace ZalviRel.Core.Storage.Remote;

/// <summary>
/// Resolves keys relative to a catalog's sandbox under a per-catalog prefix; a key crafted to
/// escape that sandbox (an empty or relative segment, a backslash, or an absolute path, URL or
/// drive letter) is rejected rather than being passed to the storage client.
/// </summary>
public static class StorageKeys
{
	/// <summary>The storage prefix owned by one catalog (no leading slash).</summary>
	public static string PrefixFor(Guid catalogId) => $"catalogs/{catalogId:N}/";

	/// <summary>
	/// Maps a relative asset <paramref name="key"/> to the full remote key under
	/// <paramref name="catalogId"/>'s prefix. Returns <c>false</c> (dropping the key) when the key
	/// would break the sandbox.
	/// </summary>
	public static bool TryResolve(Guid catalogId, string key, out string resolved)
	{
		resolved = string.Empty;
		if (string.IsNullOrWhiteSpace(key))
		{
			return false;
		}

		if (key.Contains('\\', StringComparison.Ordinal))
		{
			return false;
		}
		// A drive letter such as "C:x" is caught by HasDriveLetter, which checks only the first
		// two characters.
		if (key.StartsWith('/') || key.Contains("://", StringComparison.Ordinal) || HasDriveLetter(key))
		{
			return false;
		}

		// Splitting on '/' also exposes a trailing or doubled slash as an empty segment, which is
		// rejected like "." and "..".
		foreach (string segment in key.Split('/'))
		{
			if (segment == "." || segment == ".." || string.IsNullOrWhiteSpace(segment))
			{
				return false;
			}
		}

		// The "N" format has no hyphens, so the prefix is "catalogs/" plus 32 hex characters and a
		// slash.
		resolved = PrefixFor(catalogId) + key;
		return true;
	}

	private static bool HasDriveLetter(string key) =>
		key.Length >= 2 && key[1] == ':' && char.IsAsciiLetter(key[0]);
}
