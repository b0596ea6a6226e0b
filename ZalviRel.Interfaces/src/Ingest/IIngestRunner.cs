using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// The single owner of the one import this tool allows at a time — one per session, also across
/// workstations, because the Ready-for-editing rule switches the host's test gateways on or off.
/// <see cref="Current"/> is the live progress line;
/// <see cref="Changed"/> fires on every advance and on the terminal state.
/// </summary>
public interface IIngestRunner
{
    /// <summary>The import's progress line, or <see cref="IngestProgress.None"/> when nothing has run.</summary>
    IngestProgress Current {get;}

    /// <summary>The finished import's result, or null when none has ended yet.</summary>
    IngestResult LastResult {get;}

    /// <summary>The reason the last import did not start or did not finish, or null.</summary>
    string Failure {get;}

    /// <summary>The source offered by the shooting that owns the current import, or the last one when idle.</summary>
    string SourceName {get;}

    /// <summary>
    /// True while the started line is the LOCAL offline fallback rather than the client's relay:
    /// composed copy by copy under the desktop's writer, byte-identical to a server
    /// import by the writer's own guarantee. A workstation's request to stop abandons that copy
    /// and every later one, and its per-copy results are already settled on the server.
    /// </summary>
    bool Offline {get;}

    /// <summary>How long the current import has been running, or null when none has.</summary>
    TimeSpan? Elapsed {get;}

    /// <summary>One event per progress advance, then one on the terminal state.</summary>
    event Action Changed;

    /// <summary>
    /// Starts the import when none is running. The scan and analysis queues, and so this runner's
    /// progress events, run on threads the caller does not own — marshal to your own dispatcher
    /// in <see cref="Changed"/>.
    /// </summary>
    bool TryStart(
        IngestScanResult selection, Guid shootingId, string sourceName,
        bool moveSourceFiles = false, bool queueAnalysis = true);

    /// <summary>
    /// Composes a selection every one of whose copies is a document own device bytes already
    /// uploaded to storage through an offline disposition — the client-composed offline import.
    /// The tool never sees a source folder on this path; whether the label then
    /// offers it is the host's own derivation, not this argument.
    /// </summary>
    bool TryStartOffline(IngestScanResult selection, string sourceName);

    /// <summary>Requests cancellation after the import still being recorded reaches its next point.</summary>
    void Cancel();
}
