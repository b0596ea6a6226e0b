// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
namespace BlazorBlueprint.Primitives;

/// <summary>One choice of a select: the value it stands for and the text shown.</summary>
public class SelectOption<T>(T value, string text)
{
    public T Value { get; } = value;
    public string Text { get; } = text;
}
