namespace ZalviRel.Core.Analysis;

/// <summary>
/// The analysis module's tunable policy, as fixed knobs read once per process: the
/// app-setting key the host seeds the parallelism default under and the numeric defaults
/// the algorithm code shares.
/// </summary>
public static class AnalysisDefaults
{
    /// <summary>
    /// The <c>app_settings</c> key the host seeds the parallelism default under.
    /// </summary>
    public const string MaxParallelismSettingKey = "AnalysisMaxParallelism";

    /// <summary>
    /// Sharpness score at or below which a shot is labelled soft.
    /// </summary>
    public const double SoftScoreThreshold = 250.0;

    /// <summary>
    /// Sharpness score at or below which a shot is labelled &quot;very soft&quot;.
    /// </summary>
    public const double VerySoftScoreThreshold = 80.0;

    /// <summary>
    /// One tag's confidence per frame floored at 0.07 (the bar for inclusion), kept only when
    /// it's at least <see cref="SubjectTagRelativeFloor"/> of that frame's top tag, capped at
    /// <see cref="MaxSubjectTags"/>.
    /// </summary>
    public const double SubjectTagThreshold = 0.07;

    /// <summary>See <see cref="SubjectTagThreshold"/>.</summary>
    public const double SubjectTagRelativeFloor = 0.90;

    /// <summary>See <see cref="SubjectTagThreshold"/>.</summary>
    public const int MaxSubjectTags = 8;

    /// <summary>
    /// Minimum detection confidence for a person candidate to be kept.
    /// </summary>
    public const double DetectionThreshold = 0.5;

    /// <summary>See <see cref="DetectionThreshold"/>.</summary>
    public const int MaxDetections = 50;

    /// <summary>See <see cref="BurstWindow"/>.</summary>
    public const int BurstHashDistance = 12;

    /// <summary>See <see cref="BurstHashDistance"/>.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A quarter of the logical cores, floored at 1. Used both to seed the setting on first
    /// read and as the fallback when the setting is absent or garbage.
    /// </summary>
    public static int DefaultMaxParallelism() => Math.Max(1, Environment.ProcessorCount / 4);

    /// <summary>
    /// The setting's stored string turned into a usable parallelism bound: missing,
    /// non-numeric or below 1 falls back to <see cref="DefaultMaxParallelism"/>, above
    /// the machine's core count clamps there — more slots than cores is pure memory waste,
    /// never a speedup.
    /// </summary>
    public static int ParseMaxParallelism(string? stored)
    {
        // TryParse fails on null, so a missing setting takes the same fallback as garbage; zero
        // and negatives are refused too.
        if (!int.TryParse(stored, out var parsed) || parsed < 1)
            return DefaultMaxParallelism();
        // Only the upper side clamps: with 16 cores, a stored 64 becomes 16, a stored 3 stays 3,
        // and "abc" becomes the default of 4.
        return Math.Min(parsed, Environment.ProcessorCount);
    }
}
