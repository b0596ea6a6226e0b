// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
namespace BlazorBlueprint.Primitives.Services;

/// <summary>A toast that ToastService holds and BbToastProvider shows; Variant is success, error, warning or info.</summary>
public sealed class ToastMessage(string variant, string message, string? title)
{
    public string Variant { get; } = variant;
    public string Message { get; } = message;
    public string? Title { get; } = title;
}
