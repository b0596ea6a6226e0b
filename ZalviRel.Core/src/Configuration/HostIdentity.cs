namespace ZalviRel.Core.Configuration;

/// <summary>
/// A stable per client-instance machine identifier, kept as a file in
/// AppDirectories.DataDirectory so it survives restarts. <see cref="Role"/> gives every host
/// started from one installation an identity of its own.
/// </summary>
public static class HostIdentity
{
    private const string FileName = "host-id";
    private static readonly Lock Sync = new();
    private static Guid _cached;
    private static Guid _installation;
    private static string _role = string.Empty;

    /// <summary>
    /// Names this process as one of several hosts sharing a data directory. Each gets its own
    /// identity file. Call before first use.
    /// </summary>
    public static string Role
    {
        get => _role;
        // Clearing the cache makes the next Id read load the file for the new role, so a role set
        // after first use still switches identity.
        set { lock (Sync) { _role = value ?? string.Empty; _cached = Guid.Empty; } }
    }

    public static Guid Id
    {
        get
        {
            lock (Sync)
            {
                // With Role "tray", the file is "host-id-tray"; with no role it is the same
                // "host-id" file that InstallationId reads.
                return _cached == Guid.Empty ? _cached = ReadOrCreate(_role.Length == 0 ? FileName : FileName + "-" + _role) : _cached;
            }
        }
    }

    /// <summary>
    /// The installation-wide identity, ignoring any <see cref="Role"/>.
    /// </summary>
    public static Guid InstallationId
    {
        get
        {
            lock (Sync)
            {
                return _installation == Guid.Empty ? _installation = ReadOrCreate(FileName) : _installation;
            }
        }
    }

    /// <summary>True when <paramref name="hostId"/> names any process of this installation.</summary>
    public static bool IsThisMachine(Guid hostId) => hostId == Id || hostId == InstallationId;

    private static Guid ReadOrCreate(string fileName)
    {
        var path = Path.Combine(AppDirectories.DataDirectory, fileName);
        if (TryRead(path, out var existing)) return existing;

        // Version 7 GUIDs are never Empty, so a created id cannot be confused with the "not
        // cached" sentinel.
        var created = Guid.CreateVersion7();
        // The identity is written to a staging file and moved into place; the move fails when
        // another host of this installation published first, so both end up with one identity.
        var staging = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllText(staging, created.ToString("D"));
        try
        {
            // Overwriting is allowed only when the existing file is unreadable, so a corrupt file
            // gets replaced but a valid one published by another process is kept.
            File.Move(staging, path, overwrite: File.Exists(path) && !TryRead(path, out _));
            return created;
        }
        catch (IOException) when (TryRead(path, out var winner))
        {
            // Another process of this machine published first. Its identity is the one the
            // rest of the install will keep using, so this process must carry the same one.
            File.Delete(staging);
            return winner;
        }
    }

    private static bool TryRead(string path, out Guid id)
    {
        id = Guid.Empty;
        // Surrounding whitespace, such as a trailing newline from hand editing, is trimmed before
        // parsing.
        return File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out id);
    }

    /// <summary>Display name for this machine. Equals the hostname unless a Role is set.</summary>
    public static string Name => _role.Length == 0 ? Environment.MachineName : $"{Environment.MachineName} ({_role})";

    public static string InstallationName => Environment.MachineName;
}
