using ZalviRel.Core.Archive;
using ZalviRel.Interfaces.Archive;

namespace ZalviRel.Devices.Drives;

/// <summary>
/// <see cref="IArchiveDriveScanner"/> backed by the machine's real drives.
/// Everything is read via <see cref="DriveInfo"/>; nothing is mounted, formatted
/// or written to a volume beyond the volume-id stamp written on registration.
/// </summary>
public sealed class ArchiveDriveScanner : IArchiveDriveScanner
{
    // The hosting machine's system volume, resolved from SystemDirectory instead
    // of a hard-coded "C:\", so Windows installed on another drive letter is still
    // excluded from the candidates.
    private static readonly string? SystemRoot = Path.GetPathRoot(Environment.SystemDirectory);

    // Unix pseudo/virtual filesystems and the boot volume, excluded by root prefix.
    private static readonly string[] ExcludedUnixPrefixes = ["/proc", "/sys", "/dev", "/run", "/boot"];

    /// <summary>
    /// The drive source.
    /// </summary>
    private readonly IDriveEnumerator _drives;

    /// <summary>
    /// Default constructor reads the machine's real drives; the internal one lets a fixed drive
    /// list be injected.
    /// </summary>
    public ArchiveDriveScanner() : this(new SystemDrives())
    {
    }

    internal ArchiveDriveScanner(IDriveEnumerator drives)
    {
        _drives = drives;
    }

    public bool IsSupported => true;

    public Task<IReadOnlyList<ArchiveDrive>> GetConnectedTargetsAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<ArchiveDrive>>(() =>
        {
            var results = new List<ArchiveDrive>();
            var seen = new HashSet<Guid>();

            foreach (var drive in SafeGetDrives())
            {
                if (!drive.IsReady)
                {
                    continue;
                }

                // Two mounts of one volume are one archive; the second is skipped.
                var volumeId = ArchiveVolumeId.TryRead(drive.Name);
                // Drives without a volume-id stamp are not archive targets; a repeated id (same
                // volume mounted twice) keeps only the first mount.
                if (volumeId is null || !seen.Add(volumeId.Value))
                {
                    continue;
                }

                results.Add(ToArchiveDrive(volumeId.Value, drive));
            }

            return results;
        }, cancellationToken);
    }

    public Task<IReadOnlyList<ArchiveDriveCandidate>> GetCandidateDrivesAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<ArchiveDriveCandidate>>(() =>
        {
            var results = new List<ArchiveDriveCandidate>();

            foreach (var drive in SafeGetDrives())
            {
                // Only ready fixed or removable drives with a known, non-zero size qualify; system
                // and pseudo volumes are excluded by root.
                if (!drive.IsReady
                    || drive.Type is not (System.IO.DriveType.Fixed or System.IO.DriveType.Removable)
                    || IsExcludedRoot(drive.Name)
                    || drive.TotalSize is null or 0L)
                {
                    continue;
                }

                if (ArchiveVolumeId.TryRead(drive.Name) is not null)
                {
                    continue; // already registered — it is in the targets list
                }

                results.Add(new ArchiveDriveCandidate(
                    drive.Name,
                    LabelOrRoot(drive, drive.Name),
                    drive.TotalSize.Value,
                    drive.FreeSpace ?? 0L));
            }

            return results;
        }, cancellationToken);
    }

    public Task<ArchiveDrive> RegisterAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // The stamp is written before the drive is looked up, so the returned id matches what
            // later scans will read back.
            var volumeId = ArchiveVolumeId.Write(rootPath);
            var drive = SafeGetDrives()
                .FirstOrDefault(entry => string.Equals(entry.Name, rootPath, StringComparison.OrdinalIgnoreCase));
            // default(DriveEntry) has a null Name, which is how "no matching drive" is detected; a
            // placeholder with unknown size is used instead.
            if (drive.Name is null)
            {
                drive = new DriveEntry(rootPath, System.IO.DriveType.Unknown, true, null, null, string.Empty);
            }
            return ToArchiveDrive(volumeId, drive);
        }, cancellationToken);
    }

    private IReadOnlyList<DriveEntry> SafeGetDrives()
    {
        // Read returns null when the drive list cannot be read; that is treated as no drives
        // rather than an error.
        return _drives.Read() ?? Array.Empty<DriveEntry>();
    }

    internal static bool IsExcludedRoot(string root)
    {
        if (SystemRoot is not null
            && string.Equals(root, SystemRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (root == "/")
        {
            return true;
        }

        foreach (var prefix in ExcludedUnixPrefixes)
        {
            if (!root.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Matches the prefix only as a whole path segment: "/sys" and "/sys/fs" are excluded,
            // "/system" is not.
            if (root.Length == prefix.Length || root[prefix.Length] == '/')
            {
                return true;
            }
        }

        return false;
    }

    private static ArchiveDrive ToArchiveDrive(Guid id, DriveEntry drive)
    {
        var root = drive.Name;
        return new ArchiveDrive(
            id,
            root,
            LabelOrRoot(drive, root),
            drive.TotalSize ?? 0L,
            drive.FreeSpace ?? 0L);
    }

    private static string LabelOrRoot(DriveEntry drive, string root)
    {
        return string.IsNullOrWhiteSpace(drive.Label) ? root : drive.Label;
    }
}

/// <summary>
/// One drive, flattened to the fields the scanner needs.
/// </summary>
internal readonly record struct DriveEntry(
    string Name,
    DriveType Type,
    bool IsReady,
    long? TotalSize,
    long? FreeSpace,
    string Label);

/// <summary>
/// Seam over the machine's drive list, so tests can substitute a fixed set of
/// drives. Returns <c>null</c> when the list cannot be read.
/// </summary>
internal interface IDriveEnumerator
{
    IReadOnlyList<DriveEntry> Read();
}

/// <inheritdoc cref="IDriveEnumerator"/>
internal sealed class SystemDrives : IDriveEnumerator
{
    public IReadOnlyList<DriveEntry> Read()
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Null is the documented "list unreadable" signal handled by SafeGetDrives.
            return null!;
        }

        var entries = new List<DriveEntry>(drives.Length);
        foreach (var drive in drives)
        {
            // A drive that throws while being read is left out; the others are still returned.
            if (TryRead(drive) is { } entry)
            {
                entries.Add(entry);
            }
        }

        return entries;
    }

    private static DriveEntry? TryRead(DriveInfo drive)
    {
        try
        {
            if (!drive.IsReady)
            {
                // A not-ready drive still reports its name and type.
                return new DriveEntry(drive.Name, drive.DriveType, false, null, null, string.Empty);
            }

            // Capacity and label have their own guards — one failing read must
            // not lose the entry.
            var (total, free) = TryReadCapacity(drive);
            return new DriveEntry(drive.Name, drive.DriveType, true, total, free, TryReadLabel(drive));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>(null, null) when the capacity cannot be read, else both
    /// sizes.</summary>
    private static DriveCapacity TryReadCapacity(DriveInfo drive)
    {
        try
        {
            return new DriveCapacity(drive.TotalSize, drive.AvailableFreeSpace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DriveCapacity(null, null);
        }
    }

    /// <summary>The volume label, or an empty string when it is missing or
    /// cannot be read.</summary>
    private static string TryReadLabel(DriveInfo drive)
    {
        try
        {
            return drive.VolumeLabel ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private sealed record DriveCapacity(long? Total, long? Free);
}
