using System.IO;

namespace ZalviRel.Core.Storage;

/// <summary>
/// Best-effort file removal for areas this product owns - cache files, staging copies and other scratch data.
/// </summary>
/// <remarks>
/// Only I/O and access failures are caught, so program defects still surface.
/// </remarks>
public static class FileCleanup
{
    /// <summary>Deletes a file when it is there; a file already gone is the outcome the caller wanted anyway.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw when the file is already gone, so only locked or
            // protected files reach the catch.
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Nothing further can be done right now; the file stays where it is.
        }
    }
}
