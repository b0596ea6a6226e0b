using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Diagnostics.Hardware;
using ZalviRel.Interfaces.Diagnostics;

namespace ZalviRel.Desktop.Server;

/// <summary>
/// A single configuration key and the value that replaces it.
/// </summary>
public sealed record ConfigurationOverride(string Key, string Value);

/// <summary>
/// Reads the hardware snapshot from the server, so the machine that will
/// actually run the work is shown rather than this workstation.
///
/// No caching here: the snapshot is asked for again on every call.
/// </summary>
public sealed partial class RemoteSystemInfoProvider : ISystemInfoProvider
{
    private readonly ServerConnection _connection;
    private readonly ILogger<RemoteSystemInfoProvider> _logger;

    public RemoteSystemInfoProvider(ServerConnection connection, ILogger<RemoteSystemInfoProvider> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public bool IsRemote => true;

    public async Task<SystemInfoSnapshot> GetAsync(CancellationToken cancellationToken = default)
    {
        // A null request means no server is configured, which is reported separately from one that
        // cannot be reached.
        using var request = await _connection.BuildRequestAsync(HttpMethod.Get, $"api/system-info", cancellationToken);
        if (request is null) return SystemInfoSnapshot.NotConfigured();

        // Captured before sending so the log can name the endpoint even when the send throws.
        var endpoint = request.RequestUri;
        try
        {
            using var response = await ServerConnection.Client.SendAsync(request, cancellationToken);
            // Trim covers an empty ReasonPhrase, so a bare status such as "502" carries no
            // trailing space.
            if (!response.IsSuccessStatusCode) return SystemInfoSnapshot.Unreachable($"{(int) response.StatusCode} {response.ReasonPhrase}".Trim());

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var info = JsonSerializer.Deserialize<SystemInfo>(json, ServerConnection.Json);
            // The JSON literal "null" deserializes to null without throwing, so it is handled here
            // rather than in the catch.
            return info is null
                ? SystemInfoSnapshot.Unreachable("The server returned an empty response.")
                : SystemInfoSnapshot.Available(info);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Deliberately quiet in the log: the failure is reported to the
            // caller as Unreachable.
            LogSnapshotUnreadable(endpoint!, exception);
            // The caller receives the exception text, so the Debug-level log is not its only
            // trace.
            return SystemInfoSnapshot.Unreachable(exception.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Could not read the hardware snapshot from {Endpoint}.")]
    private partial void LogSnapshotUnreadable(Uri endpoint, Exception exception);
}

/// <summary>
/// Asks the server to look for and apply an update of the software it runs,
/// and reads back the server's own update status.
/// </summary>
public sealed partial class RemoteServerUpdateService : IServerUpdateService
{
    private readonly ServerConnection _connection;
    private readonly ILogger<RemoteServerUpdateService> _logger;

    public RemoteServerUpdateService(ServerConnection connection, ILogger<RemoteServerUpdateService> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public bool IsSupported => true;

    public async Task<string?> RequestAsync(CancellationToken cancellationToken = default)
    {
        using var request = await _connection.BuildRequestAsync(HttpMethod.Post, "api/update", cancellationToken);
        // Unlike GetStatusAsync, a missing server is a message here, because null means the
        // request was accepted.
        if (request is null) return "No server is configured.";

        try
        {
            using var response = await ServerConnection.Client.SendAsync(request, cancellationToken);
            // Checked before the success test, because Conflict is not a success code and would
            // otherwise come back as an error string.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // Something is already under way there: nothing for this caller
                // to act on, and no message worth showing.
                return null;
            }

            // A null return means nothing went wrong; any string is a reason to show.
            return response.IsSuccessStatusCode
                ? null
                : $"{(int) response.StatusCode} {response.ReasonPhrase}".Trim();
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            LogUpdateRequestFailed(exception);
            return exception.Message;
        }
    }

    public async Task<ServerUpdateStatus?> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        using var request = await _connection.BuildRequestAsync(HttpMethod.Get, "api/update", cancellationToken);
        if (request is null) return null;

        try
        {
            using var response = await ServerConnection.Client.SendAsync(request, cancellationToken);
            // Every failure, including an unconfigured server, collapses to null, so callers
            // cannot tell "no status" from "unreachable".
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<ServerUpdateStatus>(json, ServerConnection.Json);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            LogStatusUnreadable(exception);
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Could not ask the server to update.")]
    private partial void LogUpdateRequestFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Could not read the server's update status.")]
    private partial void LogStatusUnreadable(Exception exception);
}
