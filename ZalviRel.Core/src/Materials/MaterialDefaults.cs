using ZalviRel.Core.Enums.Materials;

namespace ZalviRel.Core.Materials;

/// <summary>
/// Defaults describing how a material kind lives in a project. Pure data - no files, no config.
/// </summary>
public static class MaterialDefaults
{
    /// <summary>The project folder the materials live in.</summary>
    public const string FolderName = "Materials";

    /// <summary>The subfolder inside Materials\LUTs that holds the LUTs this program writes.</summary>
    public const string LutSubfolder = "ingest.studio";

    /// <summary>The Premiere bin that holds a project's Materials.</summary>
    public const string BinParent = "Ressourcen";

    /// <summary>The album every importer's PowerGrades folder shares.</summary>
    public const string PowerGradeAlbum = "ingest.studio";

    /// <summary>The subfolder of <see cref="FolderName"/> that holds a material kind.</summary>
    public static string KindFolder(MaterialKind kind) => kind switch
    {
        MaterialKind.Sound => "Sounds",
        MaterialKind.Music => "Music",
        MaterialKind.Lut => "LUTs",
        MaterialKind.Logo => "Logos",
        MaterialKind.Font => "Fonts",
        MaterialKind.PowerGrade => "PowerGrades",
        MaterialKind.RenderPreset => "RenderPresets",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>The Premiere bin a kind's materials are imported into, or null when the kind
    /// has none.</summary>
    public static string? BinName(MaterialKind kind) => kind switch
    {
        MaterialKind.Sound => $"{BinParent}/Sounds",
        MaterialKind.Music => $"{BinParent}/Musik",
        MaterialKind.Logo => $"{BinParent}/Logos",
        _ => null
    };

    /// <summary>Every kind, in declaration order.</summary>
    public static readonly IReadOnlyList<MaterialKind> Kinds = Enum.GetValues<MaterialKind>();

    /// <summary>
    /// Sound and Music share this one array, so an extension added here is accepted by both kinds.
    /// Entries stay lower case with the dot, matching what Path.GetExtension returns; Accepts
    /// compares them ignoring case, so "CUT.WAV" still passes.
    /// </summary>
    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".aif", ".aiff", ".m4a", ".flac"];

    /// <summary>How a kind identifies its files, lower case and with the dot. Used to filter
    /// browser pickers and to validate a candidate before it is imported.</summary>
    public static IReadOnlyList<string> Extensions(MaterialKind kind) => kind switch
    {
        MaterialKind.Sound or MaterialKind.Music => AudioExtensions,
        MaterialKind.Lut => [".cube", ".3dl", ".dat", ".lut", ".olut", ".ilut"],
        MaterialKind.Logo => [".png", ".jpg", ".jpeg", ".tif", ".tiff", ".psd"],
        MaterialKind.Font => [".ttf", ".otf", ".ttc"],
        MaterialKind.PowerGrade => [".drx"],
        MaterialKind.RenderPreset => [".xml"],
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>Whether a path is shaped like what the kind imports.</summary>
    public static bool Accepts(MaterialKind kind, string path) =>
        Extensions(kind).Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name a material copies to when its own name is taken: "cut.wav" becomes
    /// "cut (2).wav". No change for the first copy - it gets the name the user saw.
    /// </summary>
    public static string NumberedFileName(string fileName, int number) =>
        number < 2
            ? fileName
            : $"{Path.GetFileNameWithoutExtension(fileName)} ({number}){Path.GetExtension(fileName)}";
}
