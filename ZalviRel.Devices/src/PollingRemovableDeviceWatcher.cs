/*
 * Polls device sources on background threads and raises connect and disconnect events when the
 * combined device list changes. Start launches one thread per source: the drive source always, the
 * MTP source on Windows. Each thread creates its source, records a first snapshot without events,
 * then rescans every interval. Snapshots are stored per source index, merged in index order under
 * a lock and diffed against the previous merged list that Devices exposes.
 */
using ZalviRel.Core.Models.Devices;
using ZalviRel.Interfaces.Devices;
using ZalviRel.Devices.DeviceSources;

namespace ZalviRel.Devices;

public sealed class PollingRemovableDeviceWatcher : IRemovableDeviceWatcher
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _diffLock = new();
    /// <summary>
    /// A scan that throws leaves its source's previous list here, so the merged list keeps those
    /// devices.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<RemovableDevice>> _sourceSnapshots = new();
    private readonly List<Thread> _pollThreads = new();
    /// <summary>
    /// Replaced as a whole list under _diffLock and volatile, so Devices readers get a complete
    /// snapshot without locking.
    /// </summary>
    private volatile IReadOnlyList<RemovableDevice> _devices = Array.Empty<RemovableDevice>();
    private bool _started;

    public PollingRemovableDeviceWatcher()
        : this(DefaultInterval)
    {
    }

    public PollingRemovableDeviceWatcher(TimeSpan interval)
    {
        _interval = interval;
    }

    public IReadOnlyList<RemovableDevice> Devices => _devices;

    public event EventHandler<RemovableDeviceEventArgs>? DeviceConnected;

    public event EventHandler<RemovableDeviceEventArgs>? DeviceDisconnected;

    public void Start()
    {
        // A second call returns without starting more threads.
        if (_started)
        {
            return;
        }

        _started = true;

        var sourceFactories = new List<Func<IDeviceSource>>
        {
            () => new DriveDeviceSource(),
        };

        if (OperatingSystem.IsWindows())
        {
            sourceFactories.Add(CreateMtpSource);
        }

        for (var i = 0; i < sourceFactories.Count; i++)
        {
            var sourceIndex = i;
            var factory = sourceFactories[i];
            var thread = new Thread(() => PollLoop(sourceIndex, factory))
            {
                IsBackground = true,
                Name = $"DeviceWatcher-{sourceIndex}",
            };
            thread.Start();
            _pollThreads.Add(thread);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IDeviceSource CreateMtpSource() => new MtpDeviceSource();

    private void PollLoop(int sourceIndex, Func<IDeviceSource> sourceFactory)
    {
        IDeviceSource source;
        try
        {
            // The source is created on its own polling thread; if creation or the first scan
            // throws, the thread returns and that source is never polled.
            source = sourceFactory();
            // initial scan: establish baseline without broadcasting
            UpdateSourceSnapshot(sourceIndex, source.GetDevices(), raiseEvents: false);
        }
        catch (Exception)
        {
            return;
        }

        // WaitOne returns false after each interval, which triggers a scan, and true once Dispose
        // cancels the token, which ends the loop.
        while (!_cts.Token.WaitHandle.WaitOne(_interval))
        {
            try
            {
                UpdateSourceSnapshot(sourceIndex, source.GetDevices(), raiseEvents: true);
            }
            catch (Exception)
            {
                // swallow per-scan failures; keep watching.
            }
        }
    }

    private void UpdateSourceSnapshot(int sourceIndex, IReadOnlyList<RemovableDevice> snapshot, bool raiseEvents)
    {
        DeviceSnapshotChanges changes;
        lock (_diffLock)
        {
            _sourceSnapshots[sourceIndex] = snapshot;

            // Stable ordering so _devices doesn't reshuffle between polls for the same source.
            List<RemovableDevice> merged = _sourceSnapshots
                .OrderBy(pair => pair.Key)
                .SelectMany(pair => pair.Value)
                .ToList();

            // The diff covers the whole merged list, so other sources' unchanged devices produce
            // no events.
            changes = DeviceSnapshotDiff.Diff(_devices, merged);
            _devices = merged;
        }

        // Events run outside the lock on this polling thread, connections before disconnections.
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
        try
        {
            handler?.Invoke(this, new RemovableDeviceEventArgs(device));
        }
        catch (Exception)
        {
            // a misbehaving subscriber must not break the polling loop
        }
    }

    public void Dispose()
    {
        // Cancelling first wakes each waiting loop at once; each join waits at most 3 seconds.
        _cts.Cancel();
        var allStopped = true;
        foreach (var thread in _pollThreads)
        {
            if (!thread.Join(TimeSpan.FromSeconds(3)))
            {
                allStopped = false;
            }
        }

        // A thread still scanning reads the token source when its scan returns, so it is kept.
        if (allStopped)
        {
            _cts.Dispose();
        }
    }
}
