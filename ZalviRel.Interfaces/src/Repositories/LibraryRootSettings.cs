using ZalviRel.Core.Ingest;

namespace ZalviRel.Interfaces.Repositories;

public static class LibraryRootSettings
{
    /// <summary>The library's roots on this machine: the primary root (the default when none is
    /// set), then the extra roots.</summary>
    public static async Task<IReadOnlyList<string>> GetLibraryRootsAsync(this ISettingsRepository settings,
        CancellationToken cancellationToken = default)
    {
        var primary = await settings.GetValueAsync(IngestDefaults.LibraryRootSettingKey, cancellationToken);
        var extra = IngestDefaults.ParseLibraryRoots(await settings.GetValueAsync("LibraryRoots", cancellationToken));
        return [string.IsNullOrWhiteSpace(primary) ? IngestDefaults.DefaultLibraryRoot() : primary, .. extra];
    }
}
