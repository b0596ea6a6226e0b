using ZalviRel.Core.Ingest.Files;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// The program's own folders on this machine, the library roots and the working root: a scan
/// never walks into them, and an import never removes them.
/// </summary>
public static class OwnDirectories
{
    public static async Task<List<string>> LoadAsync(ISettingsRepository settings, CancellationToken cancellationToken = default)
    {
        List<string> own = [.. await settings.GetLibraryRootsAsync(cancellationToken)];
        if (await settings.GetValueAsync("WorkingRoot", cancellationToken) is { Length: > 0 } working)
        {
            own.Add(working);
        }
        return own;
    }

    /// <summary>Whether the path is one of the folders or lies in one.</summary>
    public static bool Contains(IReadOnlyList<string> own, string path) =>
        own.Any(root => SourcePaths.IsUnder(path, root));
}
