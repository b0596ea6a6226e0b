namespace ZalviRel.Editors.Lightroom.Looks;

/// <summary>
/// Gets the looks of a shooting's pictures out of Lightroom.
/// </summary>
public sealed partial class LightroomLooks
{
    /// <summary>The name of the folder, under the template folder, that holds the throwaway catalogs.</summary>
    internal const string ThrowawayFolderName = "Throwaway";

    /// <summary>
    /// Where the throwaway catalogs live that Unsorted's looks are rendered in: a folder of the
    /// template folder, so that adopting a template never picks one of them.
    /// </summary>
    internal static string ThrowawayFolder(string templateFolder) => Path.Combine(templateFolder, ThrowawayFolderName);
}
