using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Storage;

namespace ZalviRel.Core.Ingest;

public static partial class OfflineFolder
{
    /// <summary>A file a batch counts: a media file that is not a copy still being written.</summary>
    private static bool IsCountedFile(FileInfo file) =>
        !PartialFiles.IsPartial(file.FullName) && MediaFileTypes.Classify(file.Name) is not null;
}
