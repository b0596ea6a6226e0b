// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>Opens the dialogs that BbDialogProvider shows, and hands back how the user closed each.</summary>
public sealed class DialogService
{
    private readonly List<DialogInstance> _open = [];

    internal event Action? Changed;

    internal IReadOnlyList<DialogInstance> Open
    {
        get { lock (_open) return [.. _open]; }
    }

    /// <summary>Asks a yes/no question; Confirmed when the user confirms, Cancelled otherwise.</summary>
    public Task<DialogResult> ConfirmAsync(string title, string message, ConfirmDialogOptions? options = null) =>
        Show(new DialogInstance(this, title, null) { Message = message, Confirm = options ?? new() });

    /// <summary>Shows TComponent with the parameters given; it closes the dialog through its cascading IDialogReference.</summary>
    public Task<DialogResult> OpenAsync<TComponent>(Dictionary<string, object>? parameters = null, DialogOptions? options = null)
        where TComponent : IComponent
    {
        options ??= new();
        return Show(new DialogInstance(this, options.Title, options.Description)
        {
            ComponentType = typeof(TComponent),
            Parameters = parameters,
            ShowClose = options.ShowClose,
            PreventClose = options.PreventClose,
            Size = options.Size,
        });
    }

    internal void Close(DialogInstance dialog, DialogResult result)
    {
        lock (_open)
        {
            if (!_open.Remove(dialog))
                return;
        }
        dialog.Completion.TrySetResult(result);
        Changed?.Invoke();
    }

    private Task<DialogResult> Show(DialogInstance dialog)
    {
        lock (_open) _open.Add(dialog);
        Changed?.Invoke();
        return dialog.Completion.Task;
    }
}

public sealed class DialogOptions
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public bool ShowClose { get; set; } = true;
    /// <summary>When set, a click beside the dialog does not close it.</summary>
    public bool PreventClose { get; set; }
    public DialogSize Size { get; set; } = DialogSize.Medium;
}

public sealed class ConfirmDialogOptions
{
    public string? ConfirmText { get; set; }
    public string? CancelText { get; set; }
    public bool Destructive { get; set; }
}

/// <summary>How a dialog was closed.</summary>
public sealed class DialogResult
{
    private DialogResult(bool confirmed) => Confirmed = confirmed;

    public bool Confirmed { get; }
    public bool Cancelled => !Confirmed;

    public static DialogResult Ok() => new(true);
    internal static DialogResult Cancel() => new(false);
}

/// <summary>Cascades to the component a dialog shows, so it can close the dialog.</summary>
public interface IDialogReference
{
    Task CloseAsync(DialogResult result);
    Task CancelAsync();
}

internal sealed class DialogInstance(DialogService service, string? title, string? description) : IDialogReference
{
    public TaskCompletionSource<DialogResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string? Title { get; } = title;
    public string? Description { get; } = description;
    public string? Message { get; init; }
    public ConfirmDialogOptions? Confirm { get; init; }
    public Type? ComponentType { get; init; }
    public Dictionary<string, object>? Parameters { get; init; }
    public bool ShowClose { get; init; }
    public bool PreventClose { get; init; }
    public DialogSize Size { get; init; } = DialogSize.Medium;

    public Task CloseAsync(DialogResult result)
    {
        service.Close(this, result);
        return Task.CompletedTask;
    }

    public Task CancelAsync() => CloseAsync(DialogResult.Cancel());
}
