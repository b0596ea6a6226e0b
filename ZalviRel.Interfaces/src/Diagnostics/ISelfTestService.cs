using ZalviRel.Core.Diagnostics.SelfTests;

namespace ZalviRel.Interfaces.Diagnostics;

/// <summary>
/// Reports towers and what blocks, or would block, each. Every check answers
/// all three trouble states, never hides behind a general error.
/// </summary>
public interface ISelfTestService
{
    /// <summary>
    /// Runs the whole ladder, each step also raised through <paramref name="progress"/> as it
    /// settles — one step before the next expensive one, so what has already been learned is on
    /// screen.
    /// </summary>
    Task<SelfTestReport> RunAsync(
        IProgress<SelfTestStep> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a real file into every storage root and reads it back with the same duality tests:
    /// a <c>Down</c> ladder step means the
    /// host tool would refuse to start, so something has to say that before anyone reads a log.
    /// </summary>
    Task<SelfTestStep> CheckStorageAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms a catalogue backup can actually be read back: the host app dumps the
    /// live catalogue to a script, and this restores that script into a scratch database inside
    /// the transaction the build script already uses and rolls it back — nothing written. A fresh
    /// dump nobody has restored is an unproven assumption.
    /// </summary>
    Task<SelfTestStep> CheckCatalogDumpAsync(CancellationToken cancellationToken = default);
}
