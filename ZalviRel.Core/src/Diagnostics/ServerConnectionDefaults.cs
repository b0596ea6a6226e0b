namespace ZalviRel.Core.Diagnostics;

/// <summary>
/// Shared settings keys and URL building for server operations that live outside the client's
/// own local database - the server's system info, catalog, updater and MCP endpoint, each a
/// path under one base URL.
/// </summary>
public static class ServerConnectionDefaults
{
    public const string BaseUrlSettingKey = "ServerBaseUrl";
    public const string ApiTokenSettingKey = "ServerApiToken";

    public const string BaseUrlConfigurationKey = "Server:BaseUrl";
    public const string ApiTokenConfigurationKey = "Server:ApiToken";

    /// <summary>Optional distinct token for the read-only catalog surface.</summary>
    public const string CatalogApiTokenConfigurationKey = "Server:CatalogApiToken";

    public const string SystemInfoPath = "api/system-info";

    /// <summary>Path under the same base URL for the read-only catalog sync API.</summary>
    public const string CatalogPath = "api/catalog";

    /// <summary>Response header carrying the catalog wire-format version.</summary>
    public const string CatalogWireVersionHeader = "X-Catalog-Version";
    /// <summary>
    /// A client presumably accepts catalog header values from MinimumCatalogWireVersion up to this
    /// one; the bounds are kept together here.
    /// </summary>
    public const int CatalogWireVersion = 1;
    public const int MinimumCatalogWireVersion = 0;

    public const string UpdatePath = "api/update";
    public const string McpPath = "mcp";

    public static Uri? TryBuildSystemInfoUri(string? baseUrl)
        => TryBuildUri(baseUrl, SystemInfoPath);

    /// <summary>
    /// Returns null rather than throwing when the base URL is empty, not http(s), or cannot be
    /// combined with the path.
    /// </summary>
    public static Uri? TryBuildUri(string? baseUrl, string path)
    {
        var baseUri = TryParseHttpUrl(baseUrl);
        if (baseUri is null)
        {
            return null;
        }

        // Uri resolution replaces the last base segment without a trailing slash, so ensure
        // one before appending the path.
        var normalized = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        return Uri.TryCreate(normalized, path, out var uri) ? uri : null;
    }

    internal static Uri? TryParseHttpUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // Bare host names such as "server:8080" get https added, so they are not read as a custom
        // scheme and rejected.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        // Only http and https pass, so other schemes such as ftp or file yield null.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }
}

/// <summary>
/// An update's state as the server reports it — phase, timing, images and the outcome.
/// </summary>
public sealed record ServerUpdateStatus(
    ServerUpdatePhase Phase,
    DateTimeOffset? StartedUtc = null,
    DateTimeOffset? FinishedUtc = null,
    string? FromImage = null,
    string? ToImage = null,
    int ExitCode = 0)
{
    /// <summary>No update is in progress.</summary>
    public bool IsTerminal => Phase is ServerUpdatePhase.Idle or ServerUpdatePhase.Healthy
        or ServerUpdatePhase.Failed or ServerUpdatePhase.RolledBack;

    /// <summary>The update failed somewhere.</summary>
    public bool WentWrong => Phase is ServerUpdatePhase.Failed or ServerUpdatePhase.RolledBack;
}
