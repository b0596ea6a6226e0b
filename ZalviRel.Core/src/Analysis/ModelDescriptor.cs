namespace ZalviRel.Core.Analysis;

/// <summary>An artifact download: URL plus the SHA256 the bytes must match.</summary>
public sealed record ModelFile(string Url, string Sha256, long SizeBytes);

/// <summary>Per-model image normalization.</summary>
public sealed record ModelNormalization(
    IReadOnlyList<float> Mean,
    IReadOnlyList<float> StandardDeviation);

/// <summary>
/// A model artifact in the remote manifest.
/// </summary>
public sealed record ModelDescriptor(
    string Id,
    string Version,
    ModelTask Task,
    ModelFile Weights,
    int InputWidth,
    int InputHeight,
    ModelNormalization Normalization,
    ModelFile? Vocabulary = null,
    IReadOnlyList<string>? Labels = null,
    string? MinAppVersion = null)
{
    /// <summary>
    /// Combines id and version, e.g. "clip@2" for Id "clip" and Version "2", so two versions of one
    /// model get distinct keys.
    /// </summary>
    public string Key => Id + "@" + Version;
}
