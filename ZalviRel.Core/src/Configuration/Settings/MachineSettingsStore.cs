using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZalviRel.Core.Configuration.Settings;

/// <summary>
///     The settings store that belongs to the installation itself rather than to any one catalog.
/// </summary>
/// <remarks>
///     <para>
///         A catalog's database can be a disposable cache rebuilt from its manifests, or a database a server serves
///         while this interface keeps its own elsewhere — either way it is no authority on how <i>this</i> program
///         runs.
///     </para>
///     <para>
///         One JSON object at the path the store was given.
///     </para>
/// </remarks>
public sealed class MachineSettingsStore : IDisposable
{
    /// <summary>
    /// Only the parameterless constructor uses this name; the path constructor takes any file, and
    /// the lock and temporary files are named beside whatever path was given.
    /// </summary>
    private const string FileName = "machine-settings.json";

    /// <summary>Where the interfaces keep this installation's own settings — above every catalog.</summary>
    public MachineSettingsStore() : this(Path.Combine(AppDirectories.DataDirectory, FileName))
    {
    }

    private readonly string _path;

    /// <summary>
    /// One permit: reads and writes within this process take turns, so a read never sees a
    /// half-merged dictionary from this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="path">The settings file. Tests aim this at a temporary directory.</param>
    public MachineSettingsStore(string path)
    {
        _path = path;
    }

    /// <summary>The stored value for <paramref name="key"/>; null when it was never recorded.</summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return Load().GetValueOrDefault(key);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records <paramref name="value"/> for <paramref name="key"/>, overwriting any earlier value.</summary>
    /// <remarks>
    ///     Written through a temporary file promoted over the old one: half a JSON object would read back as
    ///     "no settings" and silently fall away on the next write.
    /// </remarks>
    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The read-merge-write is serialized only WITHIN one process, and this file may be written from
            // several processes at once. A lock file — an exclusive open held across the whole cycle — extends
            // the serialization across that process boundary, so one writer's merge can no longer land over
            // another's unseen.
            using var crossProcessLock = await LockAcrossProcessesAsync(cancellationToken);
            // Reloaded under both locks so a value another process wrote since the last read is
            // merged in rather than overwritten.
            // A read error propagates instead of reading as empty, which would write back only this key;
            // a file that is not valid JSON still reads as no settings.
            Dictionary<string, string> values;
            try
            {
                values = File.Exists(_path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
                      ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
            catch (JsonException)
            {
                values = new Dictionary<string, string>();
            }
            values[key] = value;
            // Pid-qualified so two processes landing on the same instant cannot name one shared temporary.
            // The lock above is what keeps their merge cycles apart; the distinct file just keeps the promote
            // itself unambiguous.
            var temporary = $"{_path}.{Environment.ProcessId}.tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(values), cancellationToken);
            // Restricted before the move, so the file at the final path is never readable by
            // others, even briefly.
            SecretFiles.RestrictToOwner(temporary);
            // Replaces the old file in one step; a reader sees either the old object or the new
            // one.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    // The lock FILE stays in place after release and is never deleted: another process may already be
    // waiting on the lock it names, and a delete landing between their create and their open would hand
    // them a file that is neither, locked or not.
    private async Task<FileStream> LockAcrossProcessesAsync(CancellationToken cancellationToken)
    {
        // Up to 50 attempts 20 ms apart, about one second in all; the fiftieth IOException is no
        // longer caught and reaches the caller.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                // FileShare.None is the lock itself: a second open fails with IOException while
                // this stream is held, and disposing the stream releases it.
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 50)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(20), cancellationToken);
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null deserializes to null and reads as empty.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
                       ?? new Dictionary<string, string>();
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A value that cannot be read back is the same as one never recorded.
        }

        // Also reached when the file does not exist; the caller always gets a fresh, mutable
        // dictionary it may change and write back.
        return new Dictionary<string, string>();
    }

    public void Dispose()
    {
        _gate.Dispose();
    }
}
