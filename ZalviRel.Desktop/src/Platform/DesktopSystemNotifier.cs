using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using ZalviRel.UI.Services.Hosting;

using Microsoft.Extensions.Logging;

using Photino.NET;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     The native desktop's system notifications, through the window host.
/// </summary>
/// <remarks>
///     Photino holds the window, so the notifier is attached to one after the window exists
///     and made supported from its creation event. The foreground state is read from the same
///     window rather than tracked separately — the OS already knows whether the window has
///     focus, and a second copy of that fact is something that can drift.
/// </remarks>
public sealed partial class DesktopSystemNotifier(ILogger<DesktopSystemNotifier> logger) : ISystemNotifier
{
    private PhotinoWindow? _window;
    /// <summary>
    /// Written from native window callbacks and read from other threads, hence volatile.
    /// </summary>
    private volatile bool _created;
    private volatile bool _focused;

    /// <summary>
    /// Stays false until the window-created event fires, even on a platform that can notify.
    /// </summary>
    public bool IsSupported => _created && PlatformCanNotify;

    public bool IsInForeground => _focused;

    /// <summary>Points the notifier at the window the host is built around.</summary>
    public void Attach(PhotinoWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Attaching to another window replaces the first, but the handlers on the first window
        // stay registered.
        _window = window;

        // Minimising does not always raise a focus-out, so minimising is also watched.
        _ = window.RegisterWindowCreatedHandler((_, _) => _created = true)
            .RegisterFocusInHandler((_, _) => _focused = true)
            .RegisterFocusOutHandler((_, _) => _focused = false)
            .RegisterMinimizedHandler((_, _) => _focused = false);
    }

    public async Task<bool> RequestPermissionAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            // There is nothing to grant: a toast is shown on the operator's behalf by
            // the shell, gated by the notification settings they already own.
            return true;
        }

        // Linux, and an unbundled macOS binary, cannot ask; calling UserNotifications without a
        // bundle would abort the process.
        if (!OperatingSystem.IsMacOS() || !IsAppBundlePath(Environment.ProcessPath))
        {
            return false;
        }

        // The answer arrives on an arbitrary native thread, so the wait is a managed task
        // bounded by a timeout.
        try
        {
            return await MacNotificationPermission.RequestAsync(PermissionTimeout, TimeProvider.System, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogPermissionFailed(logger, ex);
            return false;
        }
    }

    public void Send(string title, string body)
    {
        PhotinoWindow? window = _window;
        // Sends made before the window is created, or where the platform cannot notify, are
        // dropped.
        if (window is null || !IsSupported)
        {
            return;
        }

        try
        {
            // A failure to send is logged and never reaches the caller.
            window.SendNotification(title, body);
        }
        catch (Exception ex)
        {
            LogSendFailed(logger, ex);
        }
    }

    /// <summary>
    ///     Whether a process path is the one a bundled macOS application runs from — a .app
    ///     bundle, not a file placed anywhere that happens to be executable.
    /// </summary>
    /// <remarks>
    ///     UNUserNotificationCenter refuses a binary without a bundle identifier by
    ///     aborting the process, so the check has to precede the first call.
    /// </remarks>
    internal static bool IsAppBundlePath(string? path)
    {
        // Ordinal and case-sensitive, matching the standard bundle layout of Contents/MacOS.
        return path is not null && path.Contains(".app/Contents/MacOS/", StringComparison.Ordinal);
    }

    private static bool PlatformCanNotify => OperatingSystem.IsWindows()
        || OperatingSystem.IsMacOS() && IsAppBundlePath(Environment.ProcessPath);

    // How long authorisation may stay unanswered before the client is told to try again: measured
    // from the request, since the answer can arrive while the prompt is still on screen.
    internal static readonly TimeSpan PermissionTimeout = TimeSpan.FromSeconds(60);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The system notification could not be sent.")]
    private static partial void LogSendFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The permission to show notifications could not be requested.")]
    private static partial void LogPermissionFailed(ILogger logger, Exception exception);
}

/// <summary>
///     Requests permission to show native notifications on macOS.
/// </summary>
internal static partial class MacNotificationPermission
{
    private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";

    private const string LibSystem = "/usr/lib/libSystem.dylib";
    private const string UserNotifications = "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";

    private const int DlopenNow = 0x2;
    private const int BlockIsGlobal = 1 << 28;
    /// <summary>
    /// Four pointer-sized fields on 64-bit: isa at 0, flags and reserved at 8, invoke at 16,
    /// descriptor at 24.
    /// </summary>
    private const int BlockSize = 32;            // isa, flags and reserved, invoke, descriptor

    private static readonly Lock Gate = new();
    /// <summary>
    /// Each request takes the current source; a request that times out leaves it completed, and
    /// only then is it replaced.
    /// </summary>
    private static TaskCompletionSource<bool> _pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static nint _block;                  // retained: the dispatcher may call it after this returns

    // The completion handler's signature: the block itself, whether permission was granted, and an NSError.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Completion(nint block, byte granted, nint error);

    /// <summary>
    /// Kept in a static field so the delegate is never collected while native code still holds its
    /// function pointer.
    /// </summary>
    private static readonly Completion Answered = (_, granted, _) =>
    {
        TaskCompletionSource<bool> settled;
        lock (Gate)
        {
            // An answer that arrives late settles whichever source is current; if a newer request
            // is waiting, that request receives the late answer.
            settled = _pending;
        }

        _ = settled.TrySetResult(granted != 0);
    };

    // UNAuthorizationOptionBadge | UNAuthorizationOptionSound | UNAuthorizationOptionAlert
    private const nuint AuthorizationOptions = 0x7;

    /// <summary>
    ///     Asks for authorisation, waiting at most <paramref name="timeout" /> — the client polls
    ///     this with its own budget, so it must remain finite.
    /// </summary>
    public static Task<bool> RequestAsync(TimeSpan timeout, TimeProvider clock, CancellationToken cancellationToken)
    {
        return AwaitAsync(Ask(), timeout, clock, cancellationToken);
    }

    internal static async Task<bool> AwaitAsync(Task<bool> answer, TimeSpan timeout, TimeProvider clock, CancellationToken cancellationToken)
    {
        try
        {
            // A timeout becomes false, while a cancellation throws OperationCanceledException.
            return await answer.WaitAsync(timeout, clock, cancellationToken);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static Task<bool> Ask()
    {
        TaskCompletionSource<bool> pending;
        nint block;
        lock (Gate)
        {
            // A request that already timed out leaves its completion settled; reusing
            // that source would report its result to this one.
            if (_pending.Task.IsCompleted)
            {
                _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            // Built once under the lock, so concurrent first requests share one block.
            _block = _block != 0 ? _block : BuildBlock();
            pending = _pending;
            block = _block;
        }

        // UserNotifications is not linked into a Photino process, so it is loaded before
        // its class is looked up.
        _ = OpenLibrary(UserNotifications, DlopenNow);
        // Only authorisation is requested; no delegate is attached.
        MessageSend(MessageSend(GetClass("UNUserNotificationCenter"), Selector("currentNotificationCenter")),
            Selector("requestAuthorizationWithOptions:completionHandler:"),
            AuthorizationOptions, block);

        return pending.Task;
    }

    private static unsafe nint BuildBlock()
    {
        // One global block serves every request and is never freed.
        // AllocHGlobal throws on exhaustion rather than returning null.

        // The block's descriptor: a reserved word, then the block's size.
        nint forwarding = Marshal.AllocHGlobal(2 * sizeof(nint));
        // The reserved word must be zero.
        Marshal.WriteIntPtr(forwarding, 0, 0);
        Marshal.WriteIntPtr(forwarding, sizeof(nint), BlockSize);

        nint global = Marshal.AllocHGlobal(BlockSize);
        Marshal.WriteIntPtr(global, 0, GetSymbol(OpenLibrary(LibSystem, DlopenNow), "_NSConcreteGlobalBlock"));
        // Marks the block as global, so the runtime neither copies nor frees it.
        Marshal.WriteInt32(global, sizeof(nint), BlockIsGlobal);
        // The reserved half of the flags word is zeroed.
        Marshal.WriteInt32(global, sizeof(nint) + sizeof(int), 0);
        // The block's invoke slot points at the managed callback.
        Marshal.WriteIntPtr(global, 2 * sizeof(nint), Marshal.GetFunctionPointerForDelegate(Answered));
        Marshal.WriteIntPtr(global, 3 * sizeof(nint), forwarding);
        return global;
    }

    // -------------------------------------------------------------
    // Native entry points.
    // -------------------------------------------------------------

    // Two signatures for one entry point, one per message sent.
    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial nint MessageSend(nint receiver, nint selector);

    /// <summary>
    /// The block is passed as a plain pointer, so the callback stays valid only while Answered
    /// remains rooted.
    /// </summary>
    [LibraryImport(ObjectiveC, EntryPoint = "objc_msgSend")]
    private static partial void MessageSend(nint receiver, nint selector, nuint options, nint block);

    [LibraryImport(ObjectiveC, EntryPoint = "objc_getClass")]
    internal static unsafe partial nint objc_getClass(byte* name);

    [LibraryImport(ObjectiveC, EntryPoint = "sel_registerName")]
    internal static unsafe partial nint sel_registerName(byte* name);

    [LibraryImport(LibSystem, EntryPoint = "dlopen")]
    internal static unsafe partial nint dlopen(byte* path, int mode);

    [LibraryImport(LibSystem, EntryPoint = "dlsym")]
    internal static unsafe partial nint dlsym(nint handle, byte* symbol);
}
