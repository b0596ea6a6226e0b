using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using ZalviRel.Core.Diagnostics;
using ZalviRel.Interfaces.Repositories;

using Microsoft.Extensions.Configuration;

namespace ZalviRel.Desktop.Server;

/// <summary>
///     Builds an authorised request for the Server's own endpoints.
/// </summary>
/// <remarks>
///     The address and the API token are read from configuration first and fall back
///     to the stored settings.
/// </remarks>
public sealed class ServerConnection(IConfiguration configuration, ISettingsRepository settings)
{
    private readonly IConfiguration _configuration = configuration;
    private readonly ISettingsRepository _settings = settings;

    /// <summary>Returns an override of the Server address when the stored one is usable.</summary>
    public static IReadOnlyList<ConfigurationOverride> MachineAddressOverride(string? storedBaseUrl)
    {
        // A blank value or one that cannot form a URI yields no override, so the configured
        // address stays in force.
        if (string.IsNullOrWhiteSpace(storedBaseUrl) || ServerConnectionDefaults.TryBuildUri(storedBaseUrl, "api/catalog") is null)
        {
            return Array.Empty<ConfigurationOverride>();
        }

        // The value is trimmed here, but only after it has been checked untrimmed.
        return new[] { new ConfigurationOverride("Server:BaseUrl", storedBaseUrl.Trim()), };
    }

    /// <summary>Builds a request to the Server, or null when no usable address is known.</summary>
    public async Task<HttpRequestMessage?> BuildRequestAsync(HttpMethod method, string path, CancellationToken cancellationToken = default)
    {
        // Configuration wins over the stored setting; only a blank configured value falls through
        // to the stored one.
        string? storedBaseUrl = _configuration["Server:BaseUrl"];
        if (string.IsNullOrWhiteSpace(storedBaseUrl))
        {
            storedBaseUrl = await _settings.GetValueAsync("ServerBaseUrl", cancellationToken);
        }
        // With neither source set, the address is null, and a request cannot be built from it.
        Uri? endpoint = ServerConnectionDefaults.TryBuildUri(storedBaseUrl, path);
        if (endpoint is null)
        {
            return null;
        }

        // The token follows the same order as the address and is looked up independently, so each
        // can come from a different source.
        string? token = _configuration["Server:ApiToken"];
        if (string.IsNullOrWhiteSpace(token))
        {
            token = await _settings.GetValueAsync("ServerApiToken", cancellationToken);
        }

        HttpRequestMessage request = new(method, endpoint);
        // A missing token still yields a request, sent without an Authorization header.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }
        return request;
    }

    /// <summary>
    /// One client is shared by every caller; the 15-second timeout applies to all of them.
    /// </summary>
    internal static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15), };
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
