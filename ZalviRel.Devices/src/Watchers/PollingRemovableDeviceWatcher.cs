using System.Runtime.Versioning;
using System.Linq;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Devices.DeviceSources;
using ZalviRel.Interfaces.Devices;

namespace ZalviRel.Devices.Watchers;

/// <summary>
/// Detects attached removable devices by periodically enumerating the
/// platform device sources, each on its own background thread. The
/// sources can be swapped for in-memory fakes; by default the watcher uses
/// <see cref="DriveDeviceSource"/> plus, on Windows, a portable-device
/// (MTP/PTP) source.
/// </summary>
public sealed class PollingRemovableDeviceWatcher : IRemovableDeviceWatcher
{
    /// <summary>
    /// Default gap between two enumerations of one source; a connect or removal may take up to this
    /// long to be noticed.
    /// </summary>
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

    private readonly TimeSpan _interval;
    private readonly IReadOnlyList<Func<IDeviceSource>>? _sources;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _diffLock = new();
    /// <summary>
    /// Latest device list per source index, merged in index order so the combined list keeps a
    /// stable source order.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<RemovableDevice>> _sourceSnapshots = new();
    private readonly List<Thread> _pollThreads = [];
    /// <summary>
    /// Volatile because poll threads replace it while callers read Devices from other threads;
    /// readers always see a whole list, never a half-built one.
    /// </summary>
    private volatile IReadOnlyList<RemovableDevice> _devices = [];
    private bool _started;

    public PollingRemovableDeviceWatcher() : this(DefaultInterval) { }

    public PollingRemovableDeviceWatcher(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// Test/diagnostic hook: lets callers swap in a custom set of device
    /// sources (e.g. a fake source) without depending on the platform set
    /// being detected at runtime.
    /// </summary>
    internal PollingRemovableDeviceWatcher(TimeSpan interval, IReadOnlyList<Func<IDeviceSource>>? sources)
        : this(interval)
    {
        _sources = sources;
    }

    public IReadOnlyList<RemovableDevice> Devices => _devices;

    public event EventHandler<RemovableDeviceEventArgs>? DeviceConnected;

    public event EventHandler<RemovableDeviceEventArgs>? DeviceDisconnected;

    /// <summary>
    /// Starts one background polling thread per device source the first
    /// time it is called. Repeated calls are no-ops.
    /// </summary>
    public void Start()
    {
        // Not synchronised: Start is expected to be called from one thread, and a concurrent
        // second call could start duplicate threads.
        if (_started)
        {
            return;
        }

        _started = true;
        var sources = _sources ?? PlatformSources();

        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            // Copied into locals so each thread's lambda captures its own index and factory rather
            // than the shared loop variable.
            var index = sourceIndex;
            var factory = sources[sourceIndex];
            var thread = new Thread(() => PollLoop(index, factory))
            {
                IsBackground = true,
                Name = $"DeviceWatcher-{index}",
            };
            thread.Start();
            _pollThreads.Add(thread);
        }
    }

    private static List<Func<IDeviceSource>> PlatformSources()
    {
        var sources = new List<Func<IDeviceSource>>
        {
            () => new DriveDeviceSource(),
        };

        if (OperatingSystem.IsWindows())
        {
            sources.Add(CreateMtpSource);
        }

        return sources;
    }

    [SupportedOSPlatform("windows")]
    private static IDeviceSource CreateMtpSource() => new MtpDeviceSource();

    private void PollLoop(int sourceIndex, Func<IDeviceSource> sourceFactory)
    {
        IDeviceSource source;
        try
        {
            // The source is created on its own thread, so a factory that fails or is slow only
            // disables that one source.
            source = sourceFactory();
        }
        catch
        {
            return;
        }

        // The first successful snapshot only seeds the device list; devices already attached at
        // start-up raise no Connected events.
        var raiseEvents = false;
        do
        {
            try
            {
                // A null snapshot is skipped and keeps the source's previous list, so a failed
                // read does not look like every device was removed.
                var snapshot = source.GetDevices();
                if (snapshot is not null)
                {
                    UpdateSourceSnapshot(sourceIndex, snapshot, raiseEvents);
                    raiseEvents = true;
                }
            }
            catch
            {
                // A faulty device source must never tear the watcher down,
                // nor prevent the other sources from polling.
            }
        }
        while (!_cts.Token.WaitHandle.WaitOne(_interval));
    }

    private void UpdateSourceSnapshot(
        int sourceIndex,
        IReadOnlyList<RemovableDevice> snapshot,
        bool raiseEvents)
    {
        DeviceSnapshotChanges changes;
        // Snapshot merge and diff are serialised across all poll threads; otherwise two sources
        // could diff against the same old list and lose changes.
        lock (_diffLock)
        {
            _sourceSnapshots[sourceIndex] = snapshot;
            var combined = _sourceSnapshots
                .OrderBy(pair => pair.Key)
                .SelectMany(pair => pair.Value)
                .ToList();
            changes = DeviceSnapshotDiff.Diff(_devices, combined);
            _devices = combined;
        }

        // Events are raised outside the lock so a slow or re-entrant subscriber cannot block the
        // other sources' polling.
        if (!raiseEvents || !changes.HasChanges)
        {
            return;
        }

        foreach (var added in changes.Added)
        {
            SafeInvoke(DeviceConnected, added);
        }

        foreach (var removed in changes.Removed)
        {
            SafeInvoke(DeviceDisconnected, removed);
        }
    }

    private void SafeInvoke(EventHandler<RemovableDeviceEventArgs>? handler, RemovableDevice device)
    {
        if (handler is null)
        {
            return;
        }

        var args = new RemovableDeviceEventArgs(device);
        // Each subscriber is invoked separately, so one that throws does not stop the rest from
        // being notified.
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler<RemovableDeviceEventArgs>)subscriber).Invoke(this, args);
            }
            catch
            {
                // One bad subscriber must not break the device-changed
                // notification for the other subscribers.
            }
        }
    }

    public void Dispose()
    {
        // Threads are background threads and Join waits at most 3 s each, so a source stuck in
        // GetDevices cannot hang disposal forever.
        _cts.Cancel();
        foreach (var thread in _pollThreads)
        {
            thread.Join(TimeSpan.FromSeconds(3));
        }
    }
}
