using Microsoft.Data.Sqlite;
// The shooting's Lightroom project catalog, a SQLite file in the Lightroom subfolder of the
// shooting folder: creating it from a template, telling whether Lightroom has it open,
// reading the version it declares and repointing its root folders at where they are now.
namespace ZalviRel.Editors.Lightroom.Catalogs;
public static class LightroomCatalogFile
{
    private const string Extension = ".lrcat";
    // The shooting's catalog inside shootingFolder, named for the shooting folder and copied
    // from the template. Never overwrites one already there: the copy then fails, so an
    // existing catalog wins over a re-initialisation.
    public static string Create(string shootingFolder, string templatePath)
    {
        var directory = Directory.CreateDirectory(Path.Combine(shootingFolder, "Lightroom"));
        // Trims a trailing separator first, else the file name of "D:\Shoot\" would be empty.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(shootingFolder));
        var path = Path.Combine(directory.FullName, name + Extension);
        // Throws IOException when the catalog exists, which the caller sees rather than a silent
        // success.
        File.Copy(templatePath, path, overwrite: false);
        return path;
    }
    // True when Lightroom has the catalog open: it keeps a '.lock' file beside it while it does.
    public static bool IsOpen(string catalogPath) => File.Exists(catalogPath + ".lock");
    // The version the catalog declares in its own database (Adobe_DBVersion). Null when the
    // stamp cannot be read — a file that is not a Lightroom database.
    public static int? ReadFormatVersion(string catalogPath)
    {
        using var connection = Open(catalogPath, readOnly: true);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM Adobe_variablesTable WHERE name = 'Adobe_DBVersion'";
        try
        {
            // The value is read as text; a number stored as an integer is not a string here and
            // gives null.
            return int.TryParse(command.ExecuteScalar() as string, out var version) ? version : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }
    // Repoints the catalog's root folders at where they are now — Lightroom fills each one's
    // absolutePath in beside the relative path it filed it under, and neither is told when the
    // shooting moves. Returns the number of root folders that now point there.
    // Never while Lightroom has the catalog open: it caches those paths.
    // A root folder without a path of its own is one Lightroom has nothing on file for.
    public static int RepointRootFolders(string catalogPath)
    {
        // Returns 0 rather than write under Lightroom; the caller cannot tell this from a catalog
        // with no root folders.
        if (IsOpen(catalogPath))
        {
            return 0;
        }
        // Where the catalog is now, since the folder may have been put somewhere new.
        var folder = Path.GetDirectoryName(Path.GetFullPath(catalogPath))!;
        using var connection = Open(catalogPath, readOnly: false);
        // All root folders change together or none do; an error in an update leaves the catalog as
        // it was.
        using var transaction = connection.BeginTransaction();
        var roots = new List<(long Id, string Path)>();
        try
        {
            using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // Empty or null relative paths are left alone, since there is nothing to rebuild them
            // from.
            select.CommandText = "SELECT id_local, relativePathFromCatalog FROM AgLibraryRootFolder WHERE relativePathFromCatalog IS NOT NULL AND relativePathFromCatalog <> ''";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                roots.Add((reader.GetInt64(0), reader.GetString(1)));
            }
        }
        catch (SqliteException)
        {
            // A file that lacks the table gives 0 and no change.
            return 0;
        }
        foreach (var (id, relative) in roots)
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE AgLibraryRootFolder SET absolutePath = $path WHERE id_local = $id";
            update.Parameters.AddWithValue("$path", AbsoluteFolder(folder, relative));
            update.Parameters.AddWithValue("$id", id);
            update.ExecuteNonQuery();
        }
        transaction.Commit();
        return roots.Count;
    }
    // Lightroom's spelling of a folder: forward slashes, a trailing one, and the full path.
    private static string AbsoluteFolder(string catalogFolder, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(catalogFolder, relative));
        // E.g. folder "C:\Shoot\Lightroom" with relative "../Raw" gives "C:/Shoot/Raw/".
        return full.Replace('\\', '/').TrimEnd('/') + "/";
    }
    // Pooling off, so the connection is closed when it is disposed: a pooled one would keep
    // the file held between the statements it was opened for.
    private static SqliteConnection Open(string catalogPath, bool readOnly)
    {
        // A read-only connection still fails when the file is missing, rather than creating an
        // empty database.
        var builder = new SqliteConnectionStringBuilder { DataSource = catalogPath, Pooling = false };
        if (readOnly)
        {
            builder.Mode = SqliteOpenMode.ReadOnly;
        }
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
}
