// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using System.Globalization;

namespace BlazorBlueprint.Components;

/// <summary>The texts the components show themselves (button labels and such), by key.</summary>
public interface IBbLocalizer
{
    string this[string key] { get; }
    string this[string key, params object[] arguments] { get; }
}

/// <summary>The English texts; a key it does not know comes back as it is.</summary>
public class DefaultBbLocalizer : IBbLocalizer
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Dialog.Close"] = "Close",
        ["Dialog.Confirm"] = "Confirm",
        ["Dialog.Cancel"] = "Cancel",
        ["Toast.Close"] = "Close",
        ["DataGrid.Previous"] = "Previous",
        ["DataGrid.Next"] = "Next",
        ["DataGrid.PageOf"] = "Page {0} of {1}",
    };

    public virtual string this[string key] => Texts.GetValueOrDefault(key, key);

    public virtual string this[string key, params object[] arguments] =>
        string.Format(CultureInfo.CurrentCulture, Texts.GetValueOrDefault(key, key), arguments);
}
