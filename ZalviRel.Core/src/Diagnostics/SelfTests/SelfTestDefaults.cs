using System;

namespace ZalviRel.Core.Diagnostics.SelfTests;

/// <summary>
/// Names for artefacts the self-test creates, so cleanup can find them.
/// </summary>
public static class SelfTestDefaults
{
    /// <summary>
    /// Leading marker on every self-test artefact name; Cleanup removes items carrying it, so real
    /// content must never start with it.
    /// </summary>
    public const string Prefix = "__selftest__";
}

/// <summary>
/// Result of one self-test step.
/// </summary>
public enum SelfTestStatus
{
    Passed,

    /// <summary>Passed, with parts that could not be tested named in the step.</summary>
    Completed,

    Failed,

    /// <summary>No Studio connection configured — nothing to test.</summary>
    NotConfigured,

    /// <summary>Connected, but the catalog is empty: nothing to test with.</summary>
    NoSample,

    /// <summary>This step cannot run — its prerequisite failed, or the step is
    /// seat-bound on this host.</summary>
    Skipped
}

/// <summary>
/// Self-test steps in run order; a step whose prerequisite failed reports Skipped.
/// </summary>
public enum SelfTestStepKind
{
    /// <summary>Local prerequisites: the ffmpeg network reach, the published
    /// permissions.</summary>
    Environment,

    /// <summary>Reachability and the catalog read.</summary>
    Catalog,

    /// <summary>Upload of a sample file.</summary>
    Ingest,

    /// <summary>Announce: a duplicate must link to the sample.</summary>
    Deduplication,

    /// <summary>Render ladder and proxy upload, verified by a reachable-status
    /// sweep of every keyed object.</summary>
    Media,

    /// <summary>Field reads, a tag round trip, focus and format settings.</summary>
    Metadata,

    /// <summary>Webhook delivery (best-effort) and a change acknowledgement.</summary>
    Platform,

    /// <summary>A low-resolution access link and a delivered collection,
    /// fetched anonymously within their validity window.</summary>
    SignedUrl,

    /// <summary>This host's backup folder: on its allow-list, writable, and a
    /// file written together with a bucket-side report (alert delivery is the
    /// seat server's own check, not this one's). Seat-bound.</summary>
    BackupCheck,

    /// <summary>Dump, report, browser-open and upload of the catalog. Seat-bound.</summary>
    CatalogDump,

    /// <summary>Removes every artefact of the test afterwards.</summary>
    Cleanup
}
