using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Common
{
    /// <summary>Keeps the superseded rendition of an edited asset in a <c>.versions</c> folder before a
    /// rewrite replaces it.</summary>
    /// <remarks>A failed keep is logged and reported as false; it does not throw.</remarks>
    internal static partial class EditedVersionArchive
    {
        /// <summary>Where kept renditions go, beside the original files.</summary>
        internal const string VersionsFolderName = ".versions";

        /// <summary>A rendition that was kept under <c>.versions</c>. Those are previous versions, not live
        /// renditions.</summary>
        internal static bool IsSuperseded(string path)
        {
            var directory = Path.GetDirectoryName(path);
            // Any path segment named .versions counts, at any depth and in any case. A path with
            // no directory is never treated as superseded.
            return directory is not null && directory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(VersionsFolderName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Moves the rendition the catalog still points at into <c>.versions</c> ahead of a
        /// rewrite.</summary>
        internal static async Task<bool> KeepSupersededAsync(Asset asset, string newContentHash, string newRelativePath, string libraryRoot, IContentHasher hasher, ILogger logger, CancellationToken cancellationToken)
        {
            // Only a sibling rendition is kept: same folder and name, possibly another extension. An unrelated
            // clash - a de-duplicated name - is content identity's business, not ours.
            string previousHash = asset.EditedContentHash;

            // Nothing to keep when there is no previous edit, when the content is unchanged (so
            // the file is not archived as its own old version), or when the new path is not a
            // sibling with the same folder and base name.
            if (previousHash is null || asset.EditedRelativePath is null
                || string.Equals(previousHash, newContentHash, StringComparison.Ordinal)
                || !string.Equals(Path.GetDirectoryName(asset.EditedRelativePath), Path.GetDirectoryName(newRelativePath), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileNameWithoutExtension(asset.EditedRelativePath), Path.GetFileNameWithoutExtension(newRelativePath), StringComparison.OrdinalIgnoreCase))
                return false;

            // Catalog paths use '/'. They are converted to the platform separator before joining
            // with the library root.
            string previousPath = Path.Combine(libraryRoot, asset.EditedRelativePath.Replace('/', Path.DirectorySeparatorChar));

            if (!File.Exists(previousPath))
                return false;

            // The row can point at a revision an external tool already replaced on disk. The keep must
            // archive what the catalog has, not whatever file now holds that name.
            if (!string.Equals(await hasher.ComputeHashAsync(previousPath, null, cancellationToken), previousHash, StringComparison.Ordinal))
            {
                // The file on disk no longer matches the hash the catalog holds, so it is left in
                // place and not archived.
                LogNothingLeftToKeep(logger, asset.EditedRelativePath);

                return false;
            }

            return Keep(previousPath, logger);
        }

        /// <summary>Moves the file at <paramref name="path"/> into its folder's <c>.versions</c>, naming it
        /// after the old revision's own timestamp rather than deleting it.</summary>
        /// <returns>True when the file is archived.</returns>
        internal static bool Keep(string path, ILogger logger)
        {
            // Only IO and access errors are caught and reported as false. Other exceptions, such
            // as a null directory for a root path, still propagate.
            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(path)!, VersionsFolderName);
                _ = Directory.CreateDirectory(folder);

                // Two renders inside one second share a timestamp; the second gets a unique name instead
                // of overwriting.
                string destinationFileName = LibraryPathBuilder.MakeUniqueFileName(
                    string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileNameWithoutExtension(path)}_{File.GetLastWriteTime(path):yyyyMMdd-HHmmss}{Path.GetExtension(path)}"),
                    candidate => File.Exists(Path.Combine(folder, candidate)));

                // Moving rather than copying frees the original name for the rewrite. If the move
                // fails, the file stays where it is and false is returned.
                File.Move(path, Path.Combine(folder, destinationFileName));
                LogKept(logger, path, destinationFileName);

                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                LogKeepFailed(logger, path, exception);

                return false;
            }
        }

        [LoggerMessage(Level = LogLevel.Information, Message = "Kept the superseded rendition '{Path}' as '.versions/{VersionsFileName}'.")]
        private static partial void LogKept(ILogger logger, string path, string versionsFileName);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Nothing left to keep at '{PreviousRelativePath}': it no longer holds the linked rendition.")]
        private static partial void LogNothingLeftToKeep(ILogger logger, string previousRelativePath);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Could not keep the superseded rendition '{Path}' before it is replaced.")]
        private static partial void LogKeepFailed(ILogger logger, string path, Exception exception);
    }
}
