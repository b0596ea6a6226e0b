using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

using ZalviRel.UI;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

using Photino.Blazor;
using Photino.NET;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     Opens the companion in a window of its own, beside the library — a plugin's
///     dialog is a separate window, and a narrow panel cannot hold a preview.
/// </summary>
/// <remarks>
///     A Photino window is created directly rather than through the shared host, which
///     supports one window: a second there would evict the library.
/// </remarks>
public sealed class DesktopCompanionWindow : ICompanionWindow
{
    private const int Width = 460;
    private const int Height = 900;
    private const int Offset = 40;

    /// <summary>
    /// Set before the first Open; the handlers are registered only when a window is created, so
    /// later changes miss a window already open.
    /// </summary>
    public IReadOnlyList<CustomScheme> SchemeHandlers { get; set; } = Array.Empty<CustomScheme>();

    private PhotinoWebViewManager? _manager;
    private PhotinoWindow? _window;

    public PhotinoBlazorApp? Application { get; set; }
    /// <summary>
    /// Unsupported until the host assigns Application, and Open does nothing until then.
    /// </summary>
    public bool IsSupported => Application is { };

    public void Open(string relativeUrl)
    {
        ArgumentNullException.ThrowIfNull(relativeUrl);
        // Copied once so a concurrent reassignment cannot change the app between the null check
        // and its use.
        PhotinoBlazorApp? app = Application;
        if (app is null)
        {
            return;
        }

        // The window is created on the host's UI thread, like the library's own.
        app.MainWindow.Invoke(() => OpenOnUiThread(app, relativeUrl));
    }

    private void OpenOnUiThread(PhotinoBlazorApp app, string relativeUrl)
    {
        // Already open: point it at the new work.
        if (_manager is { })
        {
            // Only one companion exists at a time; a second Open reuses it instead of creating
            // another window.
            _manager.Navigate(relativeUrl);
            return;
        }

        IServiceProvider services = app.Services;
        PhotinoWindow window = CreateWindow(app.MainWindow, services.GetRequiredService<IStringLocalizer<Strings>>()["Lightroom_Companion"]);

        var manager = new CompanionWebViewManager(
            window,
            services,
            services.GetRequiredService<Dispatcher>(),
            services.GetRequiredService<IFileProvider>(),
            new JSComponentConfigurationStore(),
            services.GetRequiredService<IOptions<PhotinoBlazorAppConfiguration>>());

        // Opening the window navigates it immediately, and a custom scheme only answers once it is
        // registered.
        window.RegisterCustomSchemeHandler(PhotinoWebViewManager.BlazorAppScheme, manager.HandleWebRequest);
        foreach ((string scheme, PhotinoWindow.NetCustomSchemeDelegate handler) in SchemeHandlers)
        {
            window.RegisterCustomSchemeHandler(scheme, handler);
        }

        // Clearing the fields on close lets the next Open build a fresh window.
        window.RegisterWindowClosingHandler((_, _) =>
        {
            _manager = null;
            _window = null;

            // The companion's manager is disposed with its window.
            _ = manager.DisposeAsync();
            // Returning false does not cancel the close.
            return false;     // Allow close
        });

        // The root component is added before the first navigation so that the page has something
        // to render into.
        _ = manager.AddRootComponentAsync(typeof(App), "#app", ParameterView.Empty);
        manager.Navigate(relativeUrl);

        // Stored only after setup, so a reopen during setup would not find a half-built manager.
        _manager = manager;
        _window = window;

        // Blocks this UI-thread call until the companion closes.
        window.WaitForClose();
    }

    public void CloseWithMainWindow()
    {
        PhotinoWindow? window = _window;
        if (window is null)
        {
            return;
        }

        // Off the library's UI thread, like its own close.
        _ = Task.Run(() => window.Invoke(() =>
        {
            // Closes only the window captured here; a companion that was already closed and
            // replaced is left alone.
            if (_window == window)
            {
                window.Close();
            }

            // Exits the whole process even when the companion was already gone.
            Environment.Exit(0);
        }));
    }

    internal static PhotinoWindow CreateWindow(PhotinoWindow parent, string title)
    {
        // Offset from the library's own window, so the two are not coincident.
        Point spot = parent.Location;
        // The parent's location is read once, so the companion does not follow the library if it
        // is moved later.
        return new PhotinoWindow(parent)
            .SetTitle(title)
            .SetUseOsDefaultSize(false)
            .SetUseOsDefaultLocation(false)
            .SetSize(Width, Height)
            .SetLocation(new Point(spot.X + Offset, spot.Y + Offset));
    }

    /// <summary>
    ///     Keeps answering once the window has begun to close.
    /// </summary>
    /// <remarks>
    ///     Photino stops handling messages at close, so a client's final heartbeat
    ///     arrives with a result waiting and nowhere to put it. That send would throw
    ///     out of JSInterop and, unobserved, crash the companion exactly as it was
    ///     shutting down.
    /// </remarks>
    internal sealed class CompanionWebViewManager : PhotinoWebViewManager
    {
        /// <summary>
        /// Volatile because disposal and the message pump can run on different threads.
        /// </summary>
        private volatile bool _disposing;

        public CompanionWebViewManager(
            PhotinoWindow window,
            IServiceProvider services,
            Dispatcher dispatcher,
            IFileProvider fileProvider,
            JSComponentConfigurationStore jsComponents,
            IOptions<PhotinoBlazorAppConfiguration> configuration)
            : base(window, services, dispatcher, fileProvider, jsComponents, configuration)
        {
        }

        protected override void SendMessage(string message)
        {
            // Messages sent after disposal begins are dropped silently.
            if (!_disposing)
            {
                base.SendMessage(message);
            }
        }

        protected override ValueTask DisposeAsyncCore()
        {
            // Set before the base class tears down, so no send can slip in during disposal.
            _disposing = true;
            return base.DisposeAsyncCore();
        }
    }
}
