using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalviRel.Core.Editing.Lightroom;

/// <summary>
/// The mark a catalog carries of what it replaced: the cloud hash it was
/// published as — the candidate whose history was reconciled before the catalog
/// was taken up, the ratings it carried included by construction, and the
/// candidate this machine's own recovery names once the catalog is replaced —
/// and when its local change was last written.
///
/// The change time is the abandoned-local-work question's whole input. A catalog
/// the cloud replaced later than the last local change is untouched local work;
/// anything else may be the edit the cloud never saw, and displacing it silently
/// is what the archive exists to prevent. Reading the time back out of the same
/// file, rather than asking the filesystem, keeps the two in agreement wherever
/// the timestamps meet.
///
/// <see cref="Complete"/> gates all of it: a mark without it is one an
/// interrupted take left behind, and turns no edit into a reconciled one.
/// </summary>
public sealed record LightroomCatalogSync(
    string CloudHash,
    DateTime LocalChangedAt,
    bool Complete)
{
    public const string FileName = ".zalvirel-sync.json";

    public static LightroomCatalogSync? Read(string shootingFolder)
    {
        try
        {
            // A missing file surfaces as an IOException (FileNotFoundException or
            // DirectoryNotFoundException) and so reads as no mark. A file that parses to JSON null
            // also yields null.
            return JsonSerializer.Deserialize<LightroomCatalogSync>(
                File.ReadAllText(PathOf(shootingFolder)),
                Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable, malformed or absent marks all look alike to callers, and they treat each
            // one as having no reconciled state.
            return null;
        }
    }

    public static void Write(string shootingFolder, LightroomCatalogSync sync)
    {
        // The catalog folder may not exist yet before the first catalog arrives. WriteAllText
        // would throw on the missing directory.
        Directory.CreateDirectory(Path.Combine(shootingFolder, LightroomCatalogFolder.Name));
        File.WriteAllText(PathOf(shootingFolder), JsonSerializer.Serialize(sync, Json));
    }

    /// <summary>
    /// When a catalog was last changed: its own last write, or its journal's
    /// when that is later — Lightroom writes the journal first and may not
    /// have checkpointed it back into the database yet.
    /// </summary>
    public static DateTime ChangedAt(string catalogPath)
    {
        var database = File.GetLastWriteTimeUtc(catalogPath);
        var journal = catalogPath + "-wal";

        // The journal is "x.lrcat-wal". It counts only when it is strictly newer, so an equal time
        // keeps the database's own.
        return File.Exists(journal) && File.GetLastWriteTimeUtc(journal) is var written && written > database
            ? written
            : database;
    }

    private static string PathOf(string shootingFolder) =>
        Path.Combine(shootingFolder, LightroomCatalogFolder.Name, FileName);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. Read and Write share these
    /// options, so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
