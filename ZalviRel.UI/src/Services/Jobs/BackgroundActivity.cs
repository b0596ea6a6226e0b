using System.Collections.Concurrent;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Services.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZalviRel.UI.Services.Jobs;

/// <summary>
/// Holds the jobs running in this process and tells the UI when any of them changes. An entry is
/// finished work either way: dismissed on success, or left with its error so a failure is visible
/// until someone reads it.
///
/// The rate is smoothed by a time constant rather than a fixed-length average. A fixed window
/// either lags a move to another disk by that much or shows a storage stall as a number the size of
/// the bus; both are measured here. 
/// </summary>
public sealed partial class BackgroundActivity : IBackgroundActivity
{
    // Wire code: the storage-checking service emits it when a pass runs and finds something. The
    // notifier keys its integrity wording off the same identifier.
    private const string CheckFindingsCode = "check.findings";

    private readonly TimeProvider _clock;
    private readonly ISystemNotificationSink? _notifications;
    private readonly ILogger _logger;

    // Start does not wait for a progress callback. A burst of small files can create jobs while
    // sampling is still in flight, so monotonic creation order needs a dedicated value.
    private long _sequence;

    /// <summary>
    /// Rates are taken from the byte count itself and the process's monotonic clock.
    /// </summary>
    public BackgroundActivity(ISystemNotificationSink? notifications = null,
        ILogger<BackgroundActivity>? logger = null)
        : this(TimeProvider.System, notifications, logger)
    {
    }

    internal BackgroundActivity(TimeProvider clock, ISystemNotificationSink? notifications = null,
        ILogger<BackgroundActivity>? logger = null)
    {
        _clock = clock;
        _notifications = notifications;
        // Without a logger, sink failures are discarded silently.
        _logger = logger ?? NullLogger<BackgroundActivity>.Instance;
    }

    private readonly ConcurrentDictionary<Guid, Entry> _jobs = new();

    /// <summary>
    /// Descriptive data kept beside a finished job, so a sample that arrived a moment late still
    /// reads against the average it was going to extend.
    /// </summary>
    private sealed record Entry(long Sequence, RateMeter Rate, RateMeter UnitRate, BackgroundJob Job);

    /// <summary>
    /// An event process has no async enumerable to subscribe to and the UI is Blazor Server, so
    /// this is how the layout learns there is something to redraw.
    /// </summary>
    public event Action? Changed;

    /// <summary>The running jobs, oldest first.</summary>
    public IReadOnlyList<BackgroundJob> Jobs =>
        [.. _jobs.Values.OrderBy(static entry => entry.Sequence).Select(static entry => entry.Job)];

    /// <summary>
    /// Registers a job and returns its handle. <paramref name="title"/> is only ever the record's
    /// name; the justification never reaches this class.
    /// </summary>
    public Guid Start(BackgroundJobKind kind, string title)
    {
        var id = Guid.CreateVersion7();
        var job = new BackgroundJob(id, kind, title, 0, 0, null, null);
        // The list order comes from this sequence rather than from the identifier, because the
        // counter is strictly increasing across threads.
        _jobs[id] = new Entry(
            Interlocked.Increment(ref _sequence),
            new RateMeter(_clock),
            new RateMeter(_clock),
            job);
        // Handlers run synchronously on the thread that called Start, Report, Finish,
        // FinishCompleted or Dismiss.
        Changed?.Invoke();
        return id;
    }

    /// <summary>
    /// A job that is already gone is dropped: a late callback from a run that just finished is not
    /// an error worth recording.
    /// </summary>
    public void Report(Guid jobId, long processed, long total, string? detail = null,
        TransferBytes? bytes = null)
    {
        if (!_jobs.TryGetValue(jobId, out var entry))
        {
            return;
        }

        // Without a byte count the byte meter is not sampled and both byte rates read zero. The
        // unit meter is sampled on every report.
        var rates = bytes is null ? new Rates(0, 0) : entry.Rate.Sample(bytes.Processed);
        var unitRates = entry.UnitRate.Sample(processed);
        // The sample is written into the stored entry, not CreatedAt, so a data refresh from the
        // running-job query cannot change its place in the list.
        var updated = entry with
        {
            Job = entry.Job with
            {
                Processed = processed,
                Total = total,
                Detail = detail,
                Bytes = bytes,
                BytesPerSecond = rates.Live,
                AverageBytesPerSecond = rates.Average,
                AverageUnitsPerSecond = unitRates.Average,
            },
        };
        // The update only succeeds against the exact entry read above. If another report or an End
        // replaced it first, this sample is dropped rather than overwriting newer state or
        // clearing a recorded error, and no Changed is raised.
        if (_jobs.TryUpdate(jobId, updated, entry))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Ends a job. A null code removes it; otherwise the job stays, marked with the semantic error
    /// code for <see cref="BackgroundJobLabels.Error"/> to translate.
    /// </summary>
    public void Finish(Guid jobId, string? errorCode = null)
    {
        var job = End(jobId, errorCode);
        // Findings from a check are kept on the row as an error but are not sent to the device as
        // a failed run.
        if (job is not null && errorCode is not null && errorCode != CheckFindingsCode)
        {
            Announce(job, errorCode);
        }
    }

    /// <summary>
    /// A job that completes without an error code still says so once, so an operator away from the
    /// screen is not left guessing about an import or a check.
    /// </summary>
    public void FinishCompleted(Guid jobId)
    {
        // Success removes the row, and the device is still told once with a null code.
        var job = End(jobId, null);
        if (job is not null)
        {
            Announce(job, null);
        }
    }

    /// <summary>
    /// Hands the device an ended run, once. The banner stays the channel for anyone at the screen;
    /// the device follows whoever has walked away, so one without a registered sink is not an
    /// error.
    /// </summary>
    private void Announce(BackgroundJob job, string? errorCode)
    {
        try
        {
            // With no sink registered nothing is sent, and that is not treated as an error.
            _notifications?.JobEnded(job.Kind, job.Title, errorCode);
        }
        catch (Exception exception)
        {
            // The sink is detached by design (ISystemNotificationSinkProvider), so its failure cannot
            // be allowed to mark a completed job as failed.
            LogSinkFailed(exception, job.Kind);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The system notification sink threw for a finished {Kind} run.")]
    private partial void LogSinkFailed(Exception exception, BackgroundJobKind kind);

    // Returns the entry as it stood when the run ended, or null when there was nothing to end.
    private BackgroundJob? End(Guid jobId, string? errorCode)
    {
        if (errorCode is null)
        {
            // Success removes the entry outright, so nothing remains to dismiss and a late Report
            // for it is ignored.
            return _jobs.TryRemove(jobId, out var removed) ? removed.Job : null;
        }

        if (_jobs.TryGetValue(jobId, out var entry))
        {
            // Progress is discarded at the same moment the job is recorded as failed. Clearing here
            // keeps a rate-limited report that won the race from re-creating that contradiction.
            while (!_jobs.TryUpdate(jobId, entry with { Job = entry.Job with { Detail = null, Error = errorCode } }, entry)
                   && _jobs.TryGetValue(jobId, out var latest))
            {
                // A Report that replaced the entry between the read and the update makes TryUpdate
                // fail, so the retry rebuilds the error from that newer entry instead of restoring
                // older progress. If the entry is removed meanwhile, the loop stops and the last
                // entry it saw is the one returned.
                entry = latest;
            }
        }
        else
        {
            // An unknown or already removed job raises no Changed and is not announced.
            return null;
        }
        Changed?.Invoke();
        return entry.Job;
    }

    /// <summary>Drops an entry.</summary>
    public void Dismiss(Guid jobId)
    {
        // Changed is raised only when an entry was actually removed, so dismissing twice redraws
        // once.
        if (_jobs.TryRemove(jobId, out _))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>The two measurements taken from one run.</summary>
    private sealed record Rates(long Live, long Average);

    /// <summary>
    /// The rate a job shows is a matter of opinion, and it has to stay one per job to hold under a
    /// thread pool. The live figure moves in a few seconds because the byte counter advances in
    /// pulses, but a flow control stall can briefly freeze that counter while copying continues. Its
    /// decay still gives an operator a current rate; the timestamped average remains the data path
    /// of record.
    /// </summary>
    private sealed class RateMeter(TimeProvider clock)
    {
        // A sample within half a second saw nothing worth measuring, since the progress callback
        // fires nearly every read. Folding it in anyway would turn that jitter into spikes.
        private static readonly TimeSpan MinimumSample = TimeSpan.FromMilliseconds(500);

        // The live figure decays over a few seconds and the average over the whole transfer. Both
        // weight a sample by how long it lasted rather than by sample count, and the average is
        // slower than one authoring pulse but quick enough not to go stale between pulses. Their
        // spread is deliberately wide: one tuning has to serve both a sharp bottleneck and a stalled
        // flow, so numeric tests assert separation rather than exact convergence constants.
        private static readonly TimeSpan LiveWindow = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan AverageWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Each meter has its own lock, so the byte and unit meters of one job do not contend, and
        /// concurrent reports on one meter are serialised.
        /// </summary>
        private readonly Lock _gate = new();

        private bool _started;
        private long _startedStamp;
        private long _lastStamp;
        private long _lastBytes;
        private double _live;
        private double _average;

        /// <summary>
        /// The bytes processed are handed in rather than taken from the row, so a media publish can
        /// rate a multi-gigabyte clip while the table keeps counting files.
        /// </summary>
        public Rates Sample(long processedBytes)
        {
            using var scope = _gate.EnterScope();
            var now = clock.GetTimestamp();
            if (!_started)
            {
                // The first report has nothing to difference against. Anchoring at zero bytes would
                // spread a file copied while the job was stopped over however long it sat stopped,
                // so the clock starts at this sample instead and the first real figure follows it.
                if (processedBytes <= 0)
                {
                    // A zero or negative count leaves the meter unstarted, so every call reports
                    // zero until bytes first appear.
                    return new Rates(0, 0);
                }

                _started = true;
                _startedStamp = now;
                _lastStamp = now;
                _lastBytes = processedBytes;
                return new Rates(0, 0);
            }

            var elapsed = clock.GetElapsedTime(_lastStamp, now);
            if (elapsed < MinimumSample)
            {
                // The stamp and byte count are left unchanged, so the next accepted sample spans
                // the whole interval since the last one rather than only the part after this early
                // call.
                return new Rates((long)_live, (long)_average);
            }

            var delta = processedBytes - _lastBytes;
            _lastStamp = now;
            _lastBytes = processedBytes;
            if (delta < 0)
            {
                // The count moved backwards (a new run reusing the row). Restart from the current
                // measurement rather than averaging the two runs into one rate, and restart the
                // clock with it so the next sample does not span whatever happened in between.
                _startedStamp = now;
                // Zeroing both figures lets Blend take the next measured rate as-is instead of
                // easing toward it from the previous run.
                _live = 0;
                _average = 0;
                return new Rates(0, 0);
            }

            var seconds = elapsed.TotalSeconds;
            // elapsed is at least half a second here, so the division is finite. Example:
            // 10,000,000 bytes over 2 seconds gives 5,000,000 bytes per second.
            var instant = delta / seconds;
            // The live figure covers every sample, including one that moved nothing: a stall is what
            // should take it down, not skipping it.
            _live = Blend(_live, instant, seconds, LiveWindow.TotalSeconds);
            // The average's window grows with the run's age and is capped at five minutes. Sixty
            // seconds in, a one second sample weighs 1 - e^(-1/60), about 1.6%. After five minutes
            // every one second sample weighs about 0.33%.
            _average = Blend(_average, instant, seconds,
                Math.Min(AverageWindow.TotalSeconds, clock.GetElapsedTime(_startedStamp, now).TotalSeconds));
            return new Rates((long)_live, (long)_average);
        }

        /// <summary>
        /// Exponential moving average where the sample's own duration sets its weight, so an
        /// irregular cadence does not skew the rate toward whichever samples arrive often.
        /// </summary>
        private static double Blend(double previous, double instant, double seconds, double window) =>
            previous <= 0 ? instant : previous + ((instant - previous) * (1 - Math.Exp(-seconds / window)));
    }
}
