using ZalviRel.Core.Configuration;

namespace ZalviRel.Core.Ingest.Files;

/// <summary>Names a media file arriving in a folder so that neither it nor a sidecar travelling
/// with it takes the name of a file already there.</summary>
public static class MediaFileNaming
{
    public static string MakeUniqueMediaName(string folder, string fileName, IReadOnlyList<IncomingSidecar> sidecars) =>
        LibraryPathBuilder.MakeUniqueFileName(fileName, candidate =>
            File.Exists(Path.Combine(folder, candidate))
            || sidecars.Any(sidecar => File.Exists(Path.Combine(folder, Path.ChangeExtension(candidate, sidecar.Extension)))));
}
