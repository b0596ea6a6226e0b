using System.Text.Json;

namespace ZalviRel.Core.Editing.Resolve.Sync;

/// <summary>The per-shooting Resolve-project sync ledger: the canonical project file's hash
/// as of the last export, a marker for whether a newer version was seen in the cloud, and the
/// project's last-modified instant at the moment that marker was written. All three advance
/// together, under the global lock, on the move job's completion — never before.</summary>
/// <remarks>The prior file hash tracks the <i>local</i> stream (did the one editor change
/// anything); the cloud markers track the <i>cloud</i> stream (has any version since landed).
/// They are different questions — see "the ledger record is not the revision key".
/// <see cref="ProjectModifiedAt"/> is recorded but deliberately NOT the trigger — see the
/// build-knowledge entry. Defaulted for records written before it existed: not a re-export.</remarks>
public sealed record ResolveProjectSync(
    string ProjectFileHash,
    string CloudHash = null,
    DateTimeOffset? ProjectModifiedAt = null)
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ResolveProjectSync Read(string syncRoot, Guid shootingId)
    {
        var path = PathOf(syncRoot, shootingId);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<ResolveProjectSync>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, access and JSON failures are swallowed here; any other exception still
            // propagates to the caller.
            return null; // An unreadable ledger is a missing ledger: re-export.
        }
    }

    /// <summary>
    /// Creates the sync folder first so the write succeeds on a fresh root; the file is overwritten
    /// whole, so the latest record fully replaces the previous one.
    /// </summary>
    public static void Write(string syncRoot, Guid shootingId, ResolveProjectSync sync)
    {
        Directory.CreateDirectory(syncRoot);
        File.WriteAllText(PathOf(syncRoot, shootingId), JsonSerializer.Serialize(sync, Json));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each shooting id maps to exactly one
    /// ledger file.
    /// </summary>
    private static string PathOf(string syncRoot, Guid shootingId) =>
        Path.Combine(syncRoot, $"{shootingId:N}.json");
}
