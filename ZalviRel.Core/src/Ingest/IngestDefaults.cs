using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Ingest;

/// <summary>Default library root, when the setting is unset.</summary>
public static class IngestDefaults
{
    public const string LibraryRootSettingKey = "LibraryRoot";

    /// <summary>The kinds of media an import takes into the library.</summary>
    public static IReadOnlySet<AssetMediaType> ImportedMediaTypes { get; } =
        new HashSet<AssetMediaType> { AssetMediaType.Photo, AssetMediaType.Video, AssetMediaType.Audio };

    /// <summary>Folders of system and camera housekeeping that a scan never walks into.</summary>
    public static IReadOnlySet<string> JunkDirectoryNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "System Volume Information", "$RECYCLE.BIN", ".Trashes", ".Trash", ".Spotlight-V100", ".fseventsd", ".TemporaryItems", "@eaDir", "lost+found"
    };

    /// <summary>The extra library roots as the "LibraryRoots" setting stores them, one per line.</summary>
    public static string FormatLibraryRoots(IEnumerable<string> roots) => string.Join('\n', roots);

    public static IReadOnlyList<string> ParseLibraryRoots(string? stored) =>
        (stored ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The library folder under the OS Pictures folder, falling back to local application data
    /// and then to the application's base directory.
    /// </summary>
    public static string DefaultLibraryRoot()
    {
        // DoNotVerify returns the path even if the folder does not exist yet. An empty result
        // means the OS defines no such folder, so fall back.
        var pictures = Environment.GetFolderPath(
            Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);

        if (string.IsNullOrWhiteSpace(pictures))
        {
            pictures = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        }

        if (string.IsNullOrWhiteSpace(pictures))
        {
            pictures = AppContext.BaseDirectory;
        }

        // The library root is always the "ingest.studio" subfolder of whichever base was found.
        return Path.Combine(pictures, "ingest.studio");
    }
}
