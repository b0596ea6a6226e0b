using System.IO.Compression;
using System.Reflection;

using Microsoft.Data.Sqlite;

namespace ZalviRel.Editors.CaptureOne;

/// <summary>Seeds a shooting folder with the Capture One session database that ZalviRel carries pre-fixed.</summary>
internal sealed class CaptureOneSessionFactory
{
    public const string SessionExtension = ".cosessiondb";
    public const string SidecarFolderName = "CaptureOne";
    private const string CaptureFolderRelativePath = "."; // capture folder = the session folder itself

    /// <summary>
    /// Ensures <paramref name="shootingFolder"/> holds a session database named after the folder and returns its full path, or
    /// <c>null</c> when the embedded template is unavailable. An existing database is never overwritten, it is live Capture One state.
    /// </summary>
    public static async Task<string?> EnsureSessionAsync(string shootingFolder, CancellationToken cancellationToken = default)
    {
        // The folder name becomes both the database file name and the capture naming, e.g.
        // "Smith_Wedding" gives "Smith_Wedding.cosessiondb".
        var sessionName = new DirectoryInfo(shootingFolder).Name;
        var sessionPath = Path.Combine(shootingFolder, $"{sessionName}{SessionExtension}");
        // Returns before the template lookup, so an existing session is reported even when no
        // template is embedded.
        if (File.Exists(sessionPath)) return sessionPath;

        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first resource with the session extension in whatever order the assembly lists
        // them, so bundling more than one such resource makes the choice unspecified.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(SessionExtension, StringComparison.Ordinal));
        if (resource is null) return null;

        Directory.CreateDirectory(shootingFolder);
        var tempPath = $"{sessionPath}.tmp";
        await using (var source = assembly.GetManifestResourceStream(resource)!)
        await using (var destination = File.Create(tempPath)) await source.CopyToAsync(destination, cancellationToken);
        ApplySessionFixup(tempPath, sessionName);
        // Publishing under the final name only after the copy and fixup succeed means an
        // interrupted run leaves just the .tmp file, so the File.Exists check never mistakes a
        // half-built database for a live session.
        File.Move(tempPath, sessionPath, overwrite: true);
        return sessionPath;
    }

    /// <summary>
    /// Fixes up the carried template: fresh internal document uuid (the baked-in original one a "new session" would collide on),
    /// capture folder at the session folder (instead of the baked-in path), capture naming from the folder name.
    /// </summary>
    internal static void ApplySessionFixup(string sessionDbPath, string sessionName)
    {
        // Pooling is off so the file handle closes with the connection; a pooled handle could
        // still be open on the temp file when it is moved.
        using var connection = new SqliteConnection($@"Data Source={sessionDbPath};Pooling=false");
        connection.Open();
        // The four updates commit together, so a failure leaves the temp file unchanged rather
        // than partly fixed up.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE ZDOCUMENTCONTENT SET ZDOCUMENTUUID = $uuid;

            UPDATE ZPATHLOCATION SET ZRELATIVEPATH = $captureFolder
            WHERE Z_PK = (SELECT ZCAPTUREDESTINATIONLOCATION FROM ZCOLLECTION
                          WHERE Z_PK = (SELECT ZROOTCOLLECTION FROM ZDOCUMENTCONTENT LIMIT 1));

            UPDATE ZCOLLECTION SET ZCAPTURENAMINGNAME = $name
            WHERE Z_PK = (SELECT ZROOTCOLLECTION FROM ZDOCUMENTCONTENT LIMIT 1);

            UPDATE ZCAPTUREPILOT SET ZSERVERNAME = $name;
            """;
        command.Parameters.AddWithValue("$uuid", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("$captureFolder", CaptureFolderRelativePath);
        command.Parameters.AddWithValue("$name", sessionName);
        command.ExecuteNonQuery();
        transaction.Commit();
    }
}
