using System.Text.Json;

namespace ZalviRel.Core.Storage.Remote;

/// <summary>
/// Application-setting keys and wire-format constants of the shooting-centric remote
/// backup.
/// </summary>
public static class RemoteStorageDefaults
{
	/// <summary>
	/// These names are the keys under which the values are stored in application settings; renaming
	/// one orphans the stored value.
	/// </summary>
	public const string ServiceUrlSettingKey = "S3ServiceUrl";
	public const string RegionSettingKey = "S3Region";
	public const string BucketSettingKey = "S3Bucket";
	public const string PrefixSettingKey = "S3Prefix";
	public const string AccessKeyIdSettingKey = "S3AccessKeyId";
	public const string SecretAccessKeySettingKey = "S3SecretAccessKey";
	public const string ForcePathStyleSettingKey = "S3ForcePathStyle";

	/// <summary>Master switch for the automatic shooting backup.</summary>
	public const string AutoBackupSettingKey = "AutoBackup";

	/// <summary>UTC round-trip stamp of the last completed full catch-up scan.</summary>
	public const string LastFullCatchUpSettingKey = "LastFullBackupCatchUp";

	public const string DefaultRegion = "us-east-1";
	public const string ShootingsSegment = "shootings";
	public const string ObjectsSegment = "objects";
	public const string ManifestFileName = "manifest.json";

	/// <summary>
	/// Root prefix of catalog dump uploads, outside <c>objects/</c>.
	/// </summary>
	public const string CatalogDumpsPrefix = "catalog-dumps/";

	/// <summary>Interval between periodic catch-up scans.</summary>
	public static readonly TimeSpan CatchUpInterval = TimeSpan.FromMinutes(15);

	/// <summary>Retry back-off after a failed background backup attempt.</summary>
	public static readonly TimeSpan CatchUpRetryInterval = TimeSpan.FromSeconds(30);

	/// <summary>A full (list-all) catch-up scan repeats after this age.</summary>
	public static readonly TimeSpan FullCatchUpInterval = TimeSpan.FromDays(1);

	/// <summary>
	/// Whether automatic shooting backup is enabled. Only an <c>"false"</c> setting
	/// disables it; an unset setting keeps the default — enabled.
	/// </summary>
	public static bool IsAutoBackupEnabled(string? storedValue) =>
		!string.Equals(storedValue, bool.FalseString, StringComparison.OrdinalIgnoreCase);

	/// <summary>Key of a shooting's committed manifest (<c>shootings/{id}/manifest.json</c>).</summary>
	public static string ShootingManifestKey(Guid shootingId) =>
		$"{ShootingsSegment}/{shootingId:D}/{ManifestFileName}";

	/// <summary>Common prefix of every shooting manifest (enumeration scope).</summary>
	public static string ShootingsPrefix() => $"{ShootingsSegment}/";

	/// <summary>Key of a content-addressed object (<c>objects/{sha256-hex}</c>, no extension).</summary>
	public static string ObjectKey(string contentHash) => $"{ObjectsSegment}/{contentHash}";

	/// <summary>Prepends the configured prefix to a key; an empty prefix returns the key unchanged.</summary>
	public static string ApplyPrefix(string? prefix, string key)
	{
		// Trimming whitespace and then slashes means "/backup/ " and "backup" both yield
		// "backup/key", so a user-entered slash never produces an empty segment or a doubled
		// slash.
		string cleaned = prefix?.Trim().Trim('/') ?? string.Empty;
		return cleaned.Length == 0 ? key : $"{cleaned}/{key}";
	}

	/// <summary>
	/// Inverse of the legacy string-wrapping encoding: a value starting with a double quote is a
	/// JSON string literal and is decoded; anything else is returned unchanged, so plain settings
	/// pass straight through.
	/// </summary>
	public static string UnwrapLegacyText(string content)
	{
		// Only a leading double quote marks a JSON literal; a plain value containing quotes
		// elsewhere is returned as is.
		if (!content.StartsWith('"'))
		{
			return content;
		}
		// A literal like "\"abc\"" decodes to abc; a JSON null falls back to the raw text, and
		// malformed JSON throws.
		return JsonSerializer.Deserialize<string>(content) ?? content;
	}

	/// <summary>
	/// Parses the shooting id out of an object key ending in <c>{uuid}/manifest.json</c>;
	/// <c>null</c> for any other key.
	/// </summary>
	public static Guid? ParseShootingIdFromManifestKey(string key)
	{
		string[] parts = key.Split('/');
		// At least three segments are required, so a bare "{id}/manifest.json" yields null, while
		// a prefixed key such as "backup/shootings/{id}/manifest.json" still parses because only
		// the last two segments are checked.
		if (parts.Length < 3 || parts[^1] != ManifestFileName)
		{
			return null;
		}
		// Format "D" accepts only the hyphenated 36-character form that ShootingManifestKey
		// writes.
		return Guid.TryParseExact(parts[^2], "D", out Guid id) ? id : null;
	}
}
