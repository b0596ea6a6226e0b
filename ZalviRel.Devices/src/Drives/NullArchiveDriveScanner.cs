using ZalviRel.Core.Archive;
using ZalviRel.Interfaces.Archive;

namespace ZalviRel.Devices.Drives;

/// <summary>
/// Counterpart to <see cref="ArchiveDriveScanner"/> for a host with no access
/// to local drives: reports the archive scanner as unsupported and lists no
/// drives.
/// </summary>
public sealed class NullArchiveDriveScanner : IArchiveDriveScanner
{
    public bool IsSupported => false;

    public Task<IReadOnlyList<ArchiveDrive>> GetConnectedTargetsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<ArchiveDrive>>(Array.Empty<ArchiveDrive>());
    }

    public Task<IReadOnlyList<ArchiveDriveCandidate>> GetCandidateDrivesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<ArchiveDriveCandidate>>(Array.Empty<ArchiveDriveCandidate>());
    }

    public Task<ArchiveDrive> RegisterAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        // Registering needs write access to a volume, which this host does not have, so it fails
        // instead of returning a fake drive.
        throw new NotSupportedException("This host has no access to local drives.");
    }
}
