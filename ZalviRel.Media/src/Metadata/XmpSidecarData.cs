namespace ZalviRel.Media.Metadata;

/// <summary>
/// Editorial fields carried by a sidecar file.
/// </summary>
/// <param name="Rating">Star rating.</param>
/// <param name="ColorLabel">Color label name.</param>
/// <param name="Keywords">Subject/keyword tags.</param>
public sealed record XmpSidecarData(int? Rating, string? ColorLabel, IReadOnlyList<string> Keywords)
{
	/// <summary>
	/// MergeSidecar compares against this exact instance by reference to detect an unusable
	/// sidecar.
	/// </summary>
	public static readonly XmpSidecarData Empty = new(null, null, Array.Empty<string>());
}
