using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ZalviRel.UI.Components;

/// <summary>
/// Logs unhandled render and event exceptions before the framework default handler
/// recovers or rethrows. As a base class the framework's default error UI is the fallback.
/// </summary>
public sealed partial class LoggingErrorBoundary : ErrorBoundary, IDisposable {
    [Inject]
    private ILogger<LoggingErrorBoundary> Logger { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Clears the error once the user navigates away, so a single page failure does not
    /// keep the error UI in place after navigation.
    /// </summary>
    [Parameter]
    public bool RecoverOnNavigation { get; set; }

    /// <summary>
    /// The handler is attached only when the parameter is set at initialization; turning it on
    /// later has no effect.
    /// </summary>
    protected override void OnInitialized() {
        base.OnInitialized();
        if (RecoverOnNavigation) {
            Navigation.LocationChanged += OnLocationChanged;
        }
    }

    /// <summary>
    /// Only logs; the base class still decides whether to recover or show the error UI.
    /// </summary>
    protected override Task OnErrorAsync(Exception exception) {
        LogUnhandled(Logger, exception);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Navigation events may arrive off the renderer's thread, so Recover is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs _) => InvokeAsync(Recover);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Unhandled error in the user interface.")]
    private static partial void LogUnhandled(ILogger logger, Exception exception);

    /// <summary>
    /// Removing a handler that was never added is harmless, so this holds whether or not recovery
    /// was enabled.
    /// </summary>
    public void Dispose() => Navigation.LocationChanged -= OnLocationChanged;
}
