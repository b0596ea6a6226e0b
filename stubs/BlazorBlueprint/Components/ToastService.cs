// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using BlazorBlueprint.Primitives.Services;

namespace BlazorBlueprint.Components;

/// <summary>Holds the toasts that BbToastProvider shows; each goes by itself after a few seconds.</summary>
public sealed class ToastService
{
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(5);
    private readonly List<ToastMessage> _toasts = [];

    internal event Action? Changed;

    internal IReadOnlyList<ToastMessage> Toasts
    {
        get { lock (_toasts) return [.. _toasts]; }
    }

    public void Success(string message, string? title = null) => Show("success", message, title);
    public void Error(string message, string? title = null) => Show("error", message, title);
    public void Warning(string message, string? title = null) => Show("warning", message, title);
    public void Info(string message, string? title = null) => Show("info", message, title);

    internal void Dismiss(ToastMessage toast)
    {
        lock (_toasts)
        {
            if (!_toasts.Remove(toast))
                return;
        }
        Changed?.Invoke();
    }

    private void Show(string variant, string message, string? title)
    {
        var toast = new ToastMessage(variant, message, title);
        lock (_toasts) _toasts.Add(toast);
        Changed?.Invoke();
        _ = Task.Delay(ShownFor).ContinueWith(_ => Dismiss(toast), TaskScheduler.Default);
    }
}
