// Stands in for Lightroom Classic with the ZalviRel plug-in inside it, which cannot be had here.
// It reaches the program's bridge the way the plug-in does (the endpoint file, the token, the
// protocol version on every request) and answers each command from what the command gives it:
// the photos it opens are the files the command names, its catalogs are the paths it is told.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

namespace ZalviRel.StandIn.Lightroom;

/// <summary>One running stand-in Lightroom: the catalog it has open and the photos each catalog holds.</summary>
public sealed class StandInLightroom : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _writeLock;
    private readonly string _looksFolder = Directory.CreateTempSubdirectory("lightroom-looks-").FullName;
    /// <summary>Per catalog, the photos imported into it and where their files are.</summary>
    private readonly Dictionary<string, Dictionary<Guid, string>> _catalogs = [];
    /// <summary>Per photo, the AI keywords written into it.</summary>
    private readonly Dictionary<Guid, HashSet<string>> _aiKeywords = [];

    public StandInLightroom(LightroomBridgeEndpoint endpoint, string catalogPath, bool writeLock)
    {
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{endpoint.Port}/"), Timeout = TimeSpan.FromMinutes(2) };
        _http.DefaultRequestHeaders.Authorization = new("Bearer", endpoint.Token);
        _http.DefaultRequestHeaders.Add("X-ZalviRel-Protocol", LightroomBridgeProtocol.Version.ToString());
        CatalogPath = catalogPath;
        _writeLock = writeLock;
    }

    /// <summary>The catalog Lightroom has open; empty for none.</summary>
    public string CatalogPath { get; private set; }

    /// <summary>The shootings the program asked to be watched.</summary>
    public IReadOnlyList<Guid> Watched { get; private set; } = [];

    /// <summary>Set once a quit command came.</summary>
    public bool Quit { get; private set; }

    /// <summary>The commands handled so far, by name.</summary>
    public List<string> Handled { get; } = [];

    /// <summary>Says hello with the protocol version and the open catalog; false when the program refused it.</summary>
    public async Task<bool> HelloAsync(CancellationToken cancellationToken = default)
    {
        var info = new LightroomPluginInfo(LightroomBridgeProtocol.Version, "1.0.0", "14.0 (stand-in)", CatalogPath, Environment.OSVersion.ToString());
        using var answer = await _http.PostAsJsonAsync("hello", info, LightroomBridgeProtocol.Json, cancellationToken);
        return answer.IsSuccessStatusCode;
    }

    /// <summary>Reports what the open catalog holds.</summary>
    public async Task ReportPresenceAsync(LightroomPresenceReason reason, CancellationToken cancellationToken = default)
    {
        var report = new LightroomPresenceReport(CatalogPath, [.. Photos(CatalogPath).Keys], reason);
        (await _http.PostAsJsonAsync("presence", report, LightroomBridgeProtocol.Json, cancellationToken)).Dispose();
    }

    /// <summary>Takes the next command, waiting up to <paramref name="wait"/>, answers it and gives its name; null when none came.</summary>
    public async Task<string?> HandleNextAsync(TimeSpan wait, CancellationToken cancellationToken = default)
    {
        using var polled = await _http.PostAsync($"next?wait={wait.TotalSeconds}", null, cancellationToken);
        polled.EnsureSuccessStatusCode();
        if (polled.StatusCode == HttpStatusCode.NoContent)
            return null;

        var command = (await polled.Content.ReadFromJsonAsync<LightroomCommand>(LightroomBridgeProtocol.Json, cancellationToken))!;
        object answer = command.Name switch
        {
            LightroomBridgeProtocol.Commands.Open => await OpenAsync(Read<LightroomOpenCommand>(command), cancellationToken),
            LightroomBridgeProtocol.Commands.Watch => Watch(Read<LightroomWatchCommand>(command)),
            LightroomBridgeProtocol.Commands.SmartPreviews => SmartPreviews(Read<LightroomSmartPreviewsCommand>(command)),
            LightroomBridgeProtocol.Commands.AiKeywords => AiKeywords(Read<LightroomAiKeywordsCommand>(command)),
            LightroomBridgeProtocol.Commands.Ping => new { LightroomBridgeProtocol.Version },
            LightroomBridgeProtocol.Commands.Quit => QuitNow(),
            _ => new { Error = $"The command {command.Name} is unknown." },
        };
        (await _http.PostAsJsonAsync($"answer/{command.Id}", answer, LightroomBridgeProtocol.Json, cancellationToken)).Dispose();
        Handled.Add(command.Name);
        return command.Name;
    }

    /// <summary>Posts the end-editing action for the shooting; gives the program's HTTP status.</summary>
    public async Task<HttpStatusCode> EndEditingAsync(Guid shootingId, Guid owner, CancellationToken cancellationToken = default)
    {
        using var answer = await _http.PostAsJsonAsync("action/" + LightroomBridgeProtocol.Actions.EndEditing,
            new { ShootingId = shootingId, Owner = owner }, LightroomBridgeProtocol.Json, cancellationToken);
        return answer.StatusCode;
    }

    /// <summary>Posts one exported picture of the photo; gives the program's answer.</summary>
    public async Task<string> ExportAsync(Guid assetId, string file, CancellationToken cancellationToken = default)
    {
        await using var content = File.OpenRead(file);
        using var answer = await _http.PostAsync(
            $"export?assetId={assetId}&fileName={Uri.EscapeDataString(Path.GetFileName(file))}", new StreamContent(content), cancellationToken);
        return await answer.Content.ReadAsStringAsync(cancellationToken);
    }

    public void Dispose()
    {
        DeleteLock();
        _http.Dispose();
    }

    private static T Read<T>(LightroomCommand command) => command.Payload.Deserialize<T>(LightroomBridgeProtocol.Json)!;

    private Dictionary<Guid, string> Photos(string catalog)
    {
        if (!_catalogs.TryGetValue(catalog, out var photos))
            _catalogs[catalog] = photos = [];
        return photos;
    }

    /// <summary>Opens the catalog the command names, switching to it as Lightroom relaunches, imports the photos whose files exist, and renders the looks asked for.</summary>
    private async Task<LightroomOpenAnswer> OpenAsync(LightroomOpenCommand command, CancellationToken cancellationToken)
    {
        if (command.CatalogPath != CatalogPath)
        {
            DeleteLock();
            CatalogPath = command.CatalogPath;
            await HelloAsync(cancellationToken);
        }

        if (_writeLock)
            await File.WriteAllTextAsync(CatalogPath + ".lock", "Lightroom (stand-in)", cancellationToken);

        var photos = Photos(CatalogPath);
        int added = 0, found = 0;
        List<Guid> missing = [];
        foreach (var photo in command.Photos)
        {
            if (!File.Exists(photo.Path))
                missing.Add(photo.AssetId);
            else if (photos.TryAdd(photo.AssetId, photo.Path))
                added++;
            else
                found++;
        }

        // A look is the picture as Lightroom renders it; the stand-in renders the file unchanged.
        List<object> looks = [];
        foreach (var assetId in command.Looks ?? [])
        {
            if (photos.TryGetValue(assetId, out var source) && File.Exists(source))
            {
                var look = Path.Combine(_looksFolder, $"{assetId:N}{Path.GetExtension(source)}");
                File.Copy(source, look, overwrite: true);
                looks.Add(new { AssetId = assetId, Path = look });
            }
        }

        if (looks.Count > 0)
            (await _http.PostAsJsonAsync("looks", looks, LightroomBridgeProtocol.Json, cancellationToken)).Dispose();
        await ReportPresenceAsync(LightroomPresenceReason.Change, cancellationToken);
        return new LightroomOpenAnswer(added, found, missing, null);
    }

    private object Watch(LightroomWatchCommand command)
    {
        Watched = command.ShootingIds;
        return new { Watching = command.ShootingIds.Count };
    }

    /// <summary>Builds a smart preview, beside the catalog, of each photo whose original it can read.</summary>
    private LightroomSmartPreviewsAnswer SmartPreviews(LightroomSmartPreviewsCommand command)
    {
        var catalog = command.CatalogPath ?? CatalogPath;
        var photos = Photos(catalog);
        var folder = Path.ChangeExtension(catalog, null) + " Smart Previews.lrdata";
        List<Guid> with = [], notIn = [], unavailable = [];
        foreach (var assetId in command.AssetIds)
        {
            var preview = Path.Combine(folder, $"{assetId:N}.dng");
            if (!photos.TryGetValue(assetId, out var source))
                notIn.Add(assetId);
            else if (File.Exists(preview))
                with.Add(assetId);
            else if (command.Build && File.Exists(source))
            {
                Directory.CreateDirectory(folder);
                File.Copy(source, preview);
                with.Add(assetId);
            }
            else
                unavailable.Add(assetId);
        }

        return new LightroomSmartPreviewsAnswer(with, [], notIn, unavailable, null);
    }

    /// <summary>Writes each photo's keywords under the parent, counting those that changed.</summary>
    private LightroomAiKeywordsAnswer AiKeywords(LightroomAiKeywordsCommand command)
    {
        var photos = Photos(command.CatalogPath);
        int written = 0, unchanged = 0;
        List<Guid> notIn = [];
        foreach (var photo in command.Photos)
        {
            if (!photos.ContainsKey(photo.AssetId))
            {
                notIn.Add(photo.AssetId);
                continue;
            }

            var keywords = photo.Keywords.Select(keyword => $"{command.Parent}|{keyword}").ToHashSet();
            if (_aiKeywords.TryGetValue(photo.AssetId, out var held) && held.SetEquals(keywords))
                unchanged++;
            else
            {
                _aiKeywords[photo.AssetId] = keywords;
                written++;
            }
        }

        return new LightroomAiKeywordsAnswer(written, unchanged, notIn, null);
    }

    private object QuitNow()
    {
        Quit = true;
        DeleteLock();
        return new { };
    }

    private void DeleteLock()
    {
        if (_writeLock && CatalogPath.Length > 0)
            File.Delete(CatalogPath + ".lock");
    }
}
