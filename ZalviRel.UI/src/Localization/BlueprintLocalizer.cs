/*
 * Lets the app's own resources override the component library's built-in strings, and falls back
 * to the library's text when no matching resource is found.
 */
using BlazorBlueprint.Components;

using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Localization;

public sealed class BlueprintLocalizer(IStringLocalizer<Strings> strings) : DefaultBbLocalizer
{
    public override string this[string key]
    {
        get
        {
            LocalizedString result = strings[ResourceKey(key)];
            return result is null || result.ResourceNotFound ? base[key] : result.Value;
        }
    }

    public override string this[string key, params object[] arguments]
    {
        get
        {
            LocalizedString result = strings[ResourceKey(key), arguments];
            return result is null || result.ResourceNotFound ? base[key, arguments] : result.Value;
        }
    }

    /// <summary>
    /// For example, the key Dialog.Close looks up Blueprint_Dialog_Close.
    /// </summary>
    private static string ResourceKey(string key) => "Blueprint_" + key.Replace('.', '_');
}
