using System.Text.Json;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Interfaces.Authentication;

namespace ZalviRel.Desktop.Auth;

/// <summary>
/// <see cref="ISessionStore"/> over the operator's data directory; the session file is
/// restricted to its owner.
/// </summary>
public sealed class FileSessionStore : ISessionStore, IDisposable
{
    private const string FileName = "session.json";

    private readonly SemaphoreSlim _gate = new(1, 1);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private static string Path => System.IO.Path.Combine(AppDirectories.DataDirectory, FileName);

    public async Task<StoredSession?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            await using var stream = File.OpenRead(Path);
            return await JsonSerializer.DeserializeAsync<StoredSession>(stream, SerializerOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt session file is the anonymous state the shell already knows how to
            // render; refusing to start over an unreadable file would be worse than signing
            // back in once.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WriteAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        await _gate.WaitAsync(cancellationToken);

        try
        {
            var path = Path;
            var partial = path + ".partial";

            // Written to a sibling then swapped in, so a reader never observes a
            // half-written credential.
            await using (var stream = File.Create(partial))
            {
                await JsonSerializer.SerializeAsync(stream, session, SerializerOptions, cancellationToken);
            }

            SecretFiles.RestrictToOwner(partial);
            File.Move(partial, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            File.Delete(Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted is left in place; clearing never fails the caller.
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
    }
}
