// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
namespace BlazorBlueprint.Icons.Lucide;

/// <summary>The icon set's namespace; the icon element itself is LucideIcon in .Components.</summary>
public static class LucideIcons
{
    /// <summary>The class an icon of this name carries, e.g. "lucide lucide-trash-2".</summary>
    public static string ClassFor(string name) => "lucide lucide-" + name;
}
