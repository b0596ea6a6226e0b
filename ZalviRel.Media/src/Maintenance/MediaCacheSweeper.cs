/*
 * Keeps the media cache folders within a byte budget, using a background loop that the constructor
 * starts at once and that sweeps first and then on every timer tick until disposal. Each pass
 * reads the budget through a fresh service scope and hands it with the current clock to the static
 * Sweep. Sweep deletes stale temp files, then removes the least recently used files until the
 * remaining total fits. Failures inside a pass are logged and do not end the loop; only
 * cancellation does.
 */
using ZalviRel.Core.Media;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Media.Maintenance;

/// <summary>What one pass over the cache removed.</summary>
public readonly record struct MediaCacheSweepResult(int FilesDeleted, long BytesFreed, int FilesFailed);

/// <summary>
/// Evicts the media cache's files in two ways, always through <see cref="MediaCacheDefaults"/>:
/// a <c>.tmp</c> file abandoned for longer than <see cref="MediaCacheDefaults.AbandonedTempAge"/>
/// goes, and the least recently used files go until the cache fits the budget. The budget is read
/// from the settings on every pass, so a change applies without a restart.
/// </summary>
public sealed partial class MediaCacheSweeper : IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<MediaCacheSweeper> _logger;
    private readonly IReadOnlyList<string> _roots;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private bool _disposed;

    public MediaCacheSweeper(
        IServiceScopeFactory scopes,
        ILogger<MediaCacheSweeper> logger,
        IReadOnlyList<string>? roots = null)
    {
        _scopes = scopes;
        _logger = logger;
        _roots = roots ?? MediaCacheDefaults.DefaultRoots();
        // The loop starts here, so the sweeper is already working as soon as construction returns.
        _worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// One pass, with the budget <paramref name="maxBytes"/> and the clock <paramref name="utcNow"/>
    /// passed in so the eviction order can be tested.
    /// </summary>
    public static MediaCacheSweepResult Sweep(IEnumerable<string> roots, long maxBytes, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(roots);

        var cached = new List<FileInfo>();
        long totalBytes = 0, freedBytes = 0;
        int deleted = 0, failed = 0;
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // The name only has to contain ".tmp" anywhere, so "a.tmp.jpg" is treated as temp
                // as well. Temp files never count toward the budget.
                if (file.Name.Contains(".tmp", StringComparison.Ordinal))
                {
                    // A temp file whose age is at most AbandonedTempAge is left alone and is not
                    // counted at all.
                    if (utcNow - file.LastWriteTimeUtc <= MediaCacheDefaults.AbandonedTempAge)
                    {
                        continue;
                    }

                    // The size is read before the delete, so the freed byte count reflects the
                    // file that is removed.
                    var length = file.Length;
                    if (TryDelete(file))
                    {
                        deleted++;
                        freedBytes += length;
                    }
                    else
                    {
                        failed++;
                    }
                }
                else
                {
                    cached.Add(file);
                    totalBytes += file.Length;
                }
            }
        }

        // When everything fits, no non-temp file is touched.
        if (totalBytes <= maxBytes)
        {
            return new MediaCacheSweepResult(deleted, freedBytes, failed);
        }

        // Oldest use comes first. For example, with a total of 150 and a maximum of 100, files of
        // 40 (oldest), 30 and 80 lose the 40 (leaving 110) and then the 30 (leaving 80), and the
        // loop stops there.
        cached.Sort((left, right) => LastUse(left).CompareTo(LastUse(right)));
        foreach (var file in cached)
        {
            if (totalBytes <= maxBytes)
            {
                break;
            }

            var length = file.Length;
            if (TryDelete(file))
            {
                totalBytes -= length;
                freedBytes += length;
                deleted++;
            }
            else
            {
                // A file that cannot be deleted leaves the total unchanged, so the loop moves on
                // to the next newer file.
                failed++;
            }
        }

        return new MediaCacheSweepResult(deleted, freedBytes, failed);
    }

    /// <summary>A file that is merely read counts as used.</summary>
    private static DateTime LastUse(FileInfo file) =>
        file.LastAccessTimeUtc > file.LastWriteTimeUtc ? file.LastAccessTimeUtc : file.LastWriteTimeUtc;

    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(MediaCacheDefaults.SweepInterval);
        try
        {
            // First pass first: a cache that grew while the program was closed must not wait a
            // whole interval to shrink.
            do
            {
                // Anything this pass throws apart from cancellation is logged inside it, so one
                // bad pass does not stop later ones.
                await SweepOnceAsync();
            } while (await timer.WaitForNextTickAsync(_shutdown.Token));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SweepOnceAsync()
    {
        try
        {
            var roots = _roots;
            var maxBytes = await ReadBudgetAsync();
            var result = Sweep(roots, maxBytes, DateTime.UtcNow);
            // Logs only when a pass deleted or failed to delete something, so idle passes leave no
            // log line.
            if (result.FilesDeleted > 0 || result.FilesFailed > 0)
            {
                LogSwept(result.FilesDeleted, result.BytesFreed, result.FilesFailed);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSweepFailed(exception);
        }
    }

    private async Task<long> ReadBudgetAsync()
    {
        try
        {
            // A new scope on every pass means each budget read uses its own repository instance.
            using var scope = _scopes.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            var stored = await repository.GetValueAsync("MediaCacheMaxBytes", _shutdown.Token);
            return MediaCacheDefaults.ParseMaxBytes(stored);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogBudgetUnreadable(exception);
            // This fallback budget is used whenever the setting cannot be read.
            return 21474836480L;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _shutdown.Cancel();
        try
        {
            // Waits at most five seconds for the loop. If it has not finished by then, disposal
            // goes on anyway.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception) when (exception is AggregateException or OperationCanceledException)
        {
        }

        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Media cache sweep removed {FilesDeleted} file(s), freeing {BytesFreed} bytes; {FilesFailed} could not be deleted.")]
    private partial void LogSwept(int filesDeleted, long bytesFreed, int filesFailed);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The media cache sweep failed.")]
    private partial void LogSweepFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The media cache budget could not be read; using the default.")]
    private partial void LogBudgetUnreadable(Exception exception);
}
