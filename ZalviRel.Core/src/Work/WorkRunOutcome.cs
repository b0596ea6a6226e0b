namespace ZalviRel.Core.Work;

public enum WorkRunOutcome
{
    /// <summary>Every claimed asset was done, and the catalog stayed
    /// uninterrupted — the single outcome the reporter finishes
    /// MediaCacheReady on (analysis and authorship ignore it).</summary>
    Completed,

    /// <summary>A prompt asked to stand down mid-plan: the run ended at the
    /// next item with every finished item recorded.</summary>
    Incomplete,

    /// <summary>Work ran but an item's own evidence returned nothing (a
    /// disk error, not a detection result) — flagged with count and
    /// representative paths.</summary>
    Failed,

    /// <summary>
    /// The run was cancelled before it finished.
    /// </summary>
    Cancelled,

    /// <summary>The previous holder was deleted and restaffed: its row,
    /// findings and coverage were erased before this tracker's work began,
    /// whatever else happened during the run.</summary>
    Abandoned
}
