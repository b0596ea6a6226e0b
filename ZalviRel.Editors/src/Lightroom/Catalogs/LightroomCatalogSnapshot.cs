/*
 * Copies a Lightroom catalog, and its write-ahead journal when one exists, into a scratch folder,
 * and returns the upload list for it, optionally with the files of the catalog's subfolders. Take
 * first has CopyUnchanged retry the copy until the source and journal show the same length and
 * last write time before and after. Settle then opens the copy in SQLite, runs an integrity check
 * and requires the journal to be folded in once the connection closes. Only after both pass are
 * upload entries built.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Storage.LightroomCatalog;
using Microsoft.Data.Sqlite;

namespace ZalviRel.Editors.Lightroom.Catalogs;

/// <summary>
/// Reads a catalog while Lightroom still has its locks on it, by copying the file.
/// </summary>
public static class LightroomCatalogSnapshot
{
    /// <summary>
    /// Used as the copy limit in CopyUnchanged; attempt indexes 0 to 2 reach onCopied.
    /// </summary>
    private const int Attempts = 3;

    /// <summary>
    /// Copies the catalog to the scratch folder and lists it for upload; when <paramref name="complete"/> is true,
    /// also lists the files of the catalog's folders that travel with it. Gives up after three copies
    /// that Lightroom wrote to while they were made.
    /// </summary>
    public static IReadOnlyList<LightroomCatalogUpload> Take(
        string catalogPath, string scratchFolder, bool complete)
        => Take(catalogPath, scratchFolder, complete, null);

    internal static IReadOnlyList<LightroomCatalogUpload> Take(
        string catalogPath, string scratchFolder, bool complete, Action<int>? onCopied)
    {
        string name = Path.GetFileName(catalogPath);
        string copy = Path.Combine(scratchFolder, name);

        CopyUnchanged(catalogPath, copy, onCopied);
        Settle(copy);

        var uploads = new List<LightroomCatalogUpload>
        {
            new("Lightroom/" + name, copy),
        };

        if (!complete)
        {
            return uploads;
        }

        // Only the catalog folder's direct subfolders are considered; loose files beside the
        // catalog are not listed.
        string catalogFolder = Path.GetDirectoryName(catalogPath)!;
        foreach (string folder in Directory.EnumerateDirectories(catalogFolder))
        {
            // Asks with a path one level inside the folder, so the decision is made once per
            // top-level folder and applies to everything beneath it.
            if (!LightroomCatalogFolder.Travels(
                    $"Lightroom/{Path.GetFileName(folder)}/x"))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // With the catalog in C:\Cat, C:\Cat\Previews\a\b.dat becomes
                // "Lightroom/Previews/a/b.dat", matching the "Lightroom/" prefix of the catalog's
                // own entry.
                uploads.Add(new LightroomCatalogUpload(
                    $"Lightroom/{Path.GetRelativePath(catalogFolder, file).Replace('\\', '/')}",
                    file));
            }
        }

        return uploads;
    }

    private static void CopyUnchanged(string catalogPath, string copy, Action<int>? onCopied)
    {
        string journal = catalogPath + "-wal";
        for (int i = 0; i < Attempts; i++)
        {
            (FileStamp? beforeCatalog, FileStamp? beforeJournal) = (StampOf(catalogPath), StampOf(journal));
            Copy(catalogPath, copy);
            // Having no journal is normal; the catalog is copied alone.
            try { Copy(journal, copy + "-wal"); } catch (FileNotFoundException) { }
            onCopied?.Invoke(i);

            (FileStamp? afterCatalog, FileStamp? afterJournal) = (StampOf(catalogPath), StampOf(journal));
            if (beforeCatalog == afterCatalog && beforeJournal == afterJournal)
            {
                return;
            }

            // Both copies are removed before the next attempt so a journal left from this attempt
            // can't be paired with a later catalog copy.
            File.Delete(copy);
            File.Delete(copy + "-wal");
        }

        throw new IOException("Lightroom wrote to the catalog while it was copied.");
    }

    private static void Settle(string copy)
    {
        try
        {
            // Pooling=false makes disposal really close the connection, which must happen before
            // the journal check below.
            using var connection = new SqliteConnection($"Data Source={copy};Pooling=false");
            connection.Open();
            using SqliteCommand check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check";
            string? result = check.ExecuteScalar() as string;
            if (result != "ok")
            {
                throw new IOException("The copy of the catalog failed its integrity check: " + result);
            }
        }
        catch (SqliteException exception)
        {
            throw new IOException("The copy of the catalog is not a readable database.", exception);
        }

        // Runs after the connection is disposed at the end of the try block; a journal that still
        // holds data means the copy's contents are not all in the main file.
        if (File.Exists(copy + "-wal") && new FileInfo(copy + "-wal").Length > 0)
        {
            throw new IOException("The journal of the catalog copy was not folded into it.");
        }

        File.Delete(copy + "-wal");
        File.Delete(copy + "-shm");
    }

    private static void Copy(string source, string target)
    {
        // Sharing read, write and delete lets the copy proceed while Lightroom holds the file
        // open.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write);
        input.CopyTo(output);
    }

    private static FileStamp? StampOf(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Length plus last write time is the whole change signal CopyUnchanged compares.
            return new FileStamp(RandomAccess.GetLength(handle), File.GetLastWriteTimeUtc(handle));
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private readonly record struct FileStamp(long Length, DateTime WrittenAt);
}
