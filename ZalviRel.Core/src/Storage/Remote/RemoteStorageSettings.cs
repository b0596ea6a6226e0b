namespace ZalviRel.Core.Storage.Remote;

/// <summary>
/// Connection settings of the S3-compatible remote backup. The fields mirror the stored
/// application settings; <see cref="Managed"/> marks a backend where no credentials are
/// required for the configuration to be complete.
/// </summary>
public sealed record RemoteStorageSettings(
	string ServiceUrl,
	string Region,
	string Bucket,
	string Prefix,
	string AccessKeyId,
	string SecretAccessKey,
	bool ForcePathStyle,
	bool Managed = false)
{
	/// <summary>
	/// Whether the settings are complete: either <see cref="Managed"/>, or a
	/// <see cref="Bucket"/> together with the credential pair.
	/// </summary>
	public bool IsConfigured =>
		Managed ||
		(!string.IsNullOrWhiteSpace(Bucket)
			&& !string.IsNullOrWhiteSpace(AccessKeyId)
			&& !string.IsNullOrWhiteSpace(SecretAccessKey));

	/// <summary>Resolves a remote key to the full wire key by prepending <see cref="Prefix"/>.</summary>
	public string Key(string key) => RemoteStorageDefaults.ApplyPrefix(Prefix, key);
}
