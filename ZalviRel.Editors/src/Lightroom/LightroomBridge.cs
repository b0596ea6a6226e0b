using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Interfaces.Editing;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/**
 * The app side of the Lightroom plugin bridge. The app queues commands (SendAsync) and the plugin, polling over loopback,
 * long polls for the next one; it runs each against the catalog and posts the answer back, which completes the pending
 * call. Commands stay queued while the plugin is away, so opening Lightroom picks up whatever is waiting.
 */
public sealed partial class LightroomBridge : ILightroomBridge, IDisposable
{
    /**
     * After this much silence the plugin counts as gone again. The plugin polls every 25 seconds while idle (busy during
     * a command), so this rides out one missed poll.
     */
    internal static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds( 40 );

    /** How often a dropped plugin is noticed without any poll arriving. */
    private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromSeconds( 5 );

    private readonly TimeProvider _time;
    private readonly ILogger<LightroomBridge> _logger;
    private readonly Channel<LightroomCommand> _queue = Channel.CreateUnbounded<LightroomCommand>();
    /// <summary>
    /// Keyed by command id; an entry exists exactly while some caller still waits, which is what
    /// TryTake and Complete check against.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Pending> _pending = new();
    private readonly ITimer _connectionCheck;
    private readonly Lock _stateLock = new();
    private DateTimeOffset? _lastSeen;
    /// <summary>
    /// The connection state last announced through StateChanged, so the event fires only on
    /// changes, not on every timer tick.
    /// </summary>
    private bool _reportedConnected;

    public LightroomBridge( TimeProvider time, ILogger<LightroomBridge> logger )
    {
        _time = time;
        _logger = logger;
        // The timer exists so the drop to disconnected is reported even when no poll arrives to
        // notice it.
        _connectionCheck = time.CreateTimer( _ =>
        {
            CheckConnection();
        }, null, ConnectionCheckInterval, ConnectionCheckInterval );
    }

    public bool IsSupported => true;

    /** Whether the plugin was heard from within ConnectionTimeout. */
    public bool IsConnected => _lastSeen is { } last && _time.GetUtcNow() - last < ConnectionTimeout;

    public LightroomPluginInfo? Plugin { get; private set; }

    /// <summary>
    /// Counts commands awaiting an answer, including ones already handed to the plugin, not just
    /// those still in the channel.
    /// </summary>
    public int QueuedCommands => _pending.Count;

    public event Action? StateChanged;

    /**
     * cancellationToken bounds how long the caller wants to wait; once the caller stops waiting the command is no longer
     * handed out, and an answer that still arrives is dropped.
     */
    public async Task<System.Text.Json.JsonElement> SendAsync( string command, object payload, CancellationToken cancellationToken = default )
    {
        LightroomCommand queued = new(
            Guid.CreateVersion7(), command, JsonSerializer.SerializeToElement( payload, LightroomBridgeProtocol.Json ) );
        Pending pending = new( queued );
        // Registered before queueing, so a poll that takes the command at once finds it pending
        // rather than skipping it as abandoned.
        _pending[queued.Id] = pending;
        // The channel is unbounded, so TryWrite always succeeds while the writer stays open.
        _queue.Writer.TryWrite( queued );
        LogQueued( _logger, queued.Name, queued.Id );
        try
        {
            return await pending.Answer.Task.WaitAsync( cancellationToken );
        }
        finally
        {
            // Removing the entry is what makes a cancelled command stale: TryTake skips it and
            // Complete rejects its late answer.
            _pending.TryRemove( queued.Id, out _ );
        }
    }

    public LightroomPluginInstallStatus InstallPlugin()
    {
        LightroomPluginInstallStatus status = LightroomPlugin.Install( LightroomPlugin.BundledDirectory, LightroomPlugin.ModulesDirectory() );
        LogInstalled( _logger, status );
        return status;
    }

    /** Waits for Lightroom's selected catalog to be the one the edit belongs to, or for the timeout. */
    public async Task<bool> WaitForCatalogAsync( string catalogPath, TimeSpan timeout, CancellationToken cancellationToken = default )
    {
        if ( IsTheCatalog( catalogPath ) )
        {
            return true;
        }

        using SemaphoreSlim signal = new( 0, 1 );
        void OnStateChanged()
        {
            if ( IsTheCatalog( catalogPath ) )
            {
                try
                {
                    signal.Release();
                }
                catch ( ObjectDisposedException )
                {
                    // Disposed while a late state-change signal was still landing; the wait has already given up.
                }
            }
        }

        StateChanged += OnStateChanged;
        try
        {
            // Checked again after subscribing to close the gap where the catalog opened between
            // the first check and the subscription.
            if ( IsTheCatalog( catalogPath ) )
            {
                // Opened between the first look and subscribing; nothing further to wait for.
                return true;
            }

            // Returns false on timeout; caller cancellation throws instead.
            return await signal.WaitAsync( timeout, cancellationToken );
        }
        finally
        {
            StateChanged -= OnStateChanged;
        }
    }

    /** Whether Lightroom has chosen the edit's catalog - the linking step must wait for that, or the library is missed. */
    private bool IsTheCatalog( string catalogPath ) => Plugin?.CatalogPath is { } open && LibraryRoots.PathsMatch( open, catalogPath );

    public void Hello( LightroomPluginInfo plugin )
    {
        ArgumentNullException.ThrowIfNull( plugin );
        Plugin = plugin;
        Touch();

        // Whatever was in flight lost its long poll when the plugin restarted (plugin update, crash): hand it out again.
        foreach ( Pending pending in _pending.Values.Where( pending => pending.Delivered ) )
        {
            pending.Delivered = false;
            _queue.Writer.TryWrite( pending.Command );
        }

        LogHello( _logger, plugin.PluginVersion, plugin.Protocol, plugin.LightroomVersion, plugin.CatalogPath );
        // Marks connected directly so the next timer check does not announce the same change a
        // second time.
        lock ( _stateLock )
        {
            _reportedConnected = true;
        }

        StateChanged?.Invoke();
    }

    /**
     * Waits up to wait for the next queued command and returns null when none came. Every poll counts as a sign that the
     * plugin is still there.
     */
    public async Task<LightroomCommand?> NextCommandAsync( TimeSpan wait, CancellationToken cancellationToken )
    {
        // Touched on entry and again in finally, so a long poll that waits the full time still
        // counts as recent contact when it returns.
        Touch();
        try
        {
            LightroomCommand? ready = TryTake();
            if ( ready is not null )
            {
                return ready;
            }

            // A zero or negative wait makes this a plain non-blocking check.
            if ( wait <= TimeSpan.Zero )
            {
                return null;
            }

            using CancellationTokenSource delay = new( wait, _time );
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken, delay.Token );
            while ( true )
            {
                await _queue.Reader.WaitToReadAsync( linked.Token );
                if ( TryTake() is { } taken )
                {
                    return taken;
                }

                // A command for an effort that gave up on it: nobody is waiting, so move on rather than hand it out.
            }
        }
        catch ( OperationCanceledException ) when ( !cancellationToken.IsCancellationRequested )
        {
            return null;
        }
        finally
        {
            Touch();
        }
    }

    public bool Complete( Guid commandId, System.Text.Json.JsonElement answer )
    {
        Touch();
        // TryRemove makes completion happen at most once per id, so duplicate answers return
        // false.
        if ( !_pending.TryRemove( commandId, out Pending? pending ) )
        {
            // A retried delivery after the effort already gave up, or a duplicate; nobody is waiting.
            return false;
        }

        pending.Answer.TrySetResult( answer );
        return true;
    }

    internal void CheckConnection()
    {
        // Read outside the lock; the lock only guards the compare and update of the reported
        // state.
        bool nowConnected = IsConnected;
        lock ( _stateLock )
        {
            if ( nowConnected == _reportedConnected )
            {
                return;
            }

            _reportedConnected = nowConnected;
        }

        if ( !nowConnected )
        {
            LogSilent( _logger );
        }

        // Raised outside the lock so handlers cannot deadlock against another state change.
        StateChanged?.Invoke();
    }

    public void Dispose() => _connectionCheck.Dispose();

    private void Touch() => _lastSeen = _time.GetUtcNow();

    private LightroomCommand? TryTake()
    {
        while ( _queue.Reader.TryRead( out LightroomCommand? candidate ) )
        {
            // Commands whose pending entry is gone are dropped here, so the plugin never receives
            // work no one awaits.
            if ( !_pending.TryGetValue( candidate.Id, out Pending? pending ) )
            {
                continue;
            }

            // Set before handing out, so a Hello arriving afterwards requeues this command.
            pending.Delivered = true;
            return candidate;
        }

        return null;
    }

    // Source generated so the call sites do not allocate a params array per log entry.
    [LoggerMessage( Level = LogLevel.Debug, Message = "Queued Lightroom command {Name} ({Id})." )]
    private static partial void LogQueued( ILogger logger, string name, Guid id );

    [LoggerMessage( Level = LogLevel.Information,
        Message = "Lightroom plugin {PluginVersion} (protocol {Protocol}) connected from Lightroom {LightroomVersion}, catalog {CatalogPath}." )]
    private static partial void LogHello( ILogger logger, string pluginVersion, int protocol, string lightroomVersion, string catalogPath );

    [LoggerMessage( Level = LogLevel.Information, Message = "Lightroom plugin installation: {Status}." )]
    private static partial void LogInstalled( ILogger logger, LightroomPluginInstallStatus status );

    [LoggerMessage( Level = LogLevel.Information, Message = "Lightroom plugin went silent." )]
    private static partial void LogSilent( ILogger logger );

    /**
     * An unanswered command. Delivered marks that the plugin holds it (so a plugin restart can hand it out again); the
     * answer's continuations run off the completing thread.
     */
    private sealed class Pending( LightroomCommand command )
    {
        public LightroomCommand Command { get; } = command;

        public TaskCompletionSource<System.Text.Json.JsonElement> Answer { get; } =
            new( TaskCreationOptions.RunContinuationsAsynchronously );

        public bool Delivered { get; set; }
    }
}
