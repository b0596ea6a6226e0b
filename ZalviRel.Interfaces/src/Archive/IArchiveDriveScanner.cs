using ZalviRel.Core.Archive;

namespace ZalviRel.Interfaces.Archive;

/// <summary>
/// Finds archive drives and connected optical-media writers, and registers each — by its volume
/// label or disc-type signature — so a drive or writer is recognised across letters and sessions.
/// </summary>
public interface IArchiveDriveScanner
{
    /// <summary>Whether this build can scan on the machine it is running on.</summary>
    bool IsSupported {get;}

    /// <summary>
    /// The connected archive targets on this machine: registered ones with their letter and reading traits (vendor, model, capacity — the ones
    /// a USB dock reports), plus any that are not yet registered, offered for one-click adoption.
    /// </summary>
    Task<IReadOnlyList<ArchiveDriveCandidate>> GetCandidateDrivesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Registers the validated archive root on the host Windows, Linux or macOS machine.</summary>
    Task<ArchiveDrive> RegisterAsync(
        string rootPath,
        CancellationToken cancellationToken = default);

    /// <summary>The connected archive drives that are already registered.</summary>
    Task<IReadOnlyList<ArchiveDrive>> GetConnectedTargetsAsync(
        CancellationToken cancellationToken = default);
}
