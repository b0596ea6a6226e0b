using ZalviRel.Core.Enums.Media;
using ZalviRel.UI.Services.Hosting;

namespace ZalviRel.Desktop.Media;

/// <summary>The addresses of the window's own media schemes, which <see cref="MediaSchemeHandlers"/> serves.</summary>
public sealed class MediaUrls : IThumbnailUrlProvider
{
    public string GetThumbnailUrl(string contentHash) => $"thumb://localhost/{contentHash}";

    public string GetPreviewUrl(string contentHash) => $"preview://localhost/{contentHash}";

    public string GetProxyUrl(string contentHash, ProxyArtifact artifact) =>
        $"proxy://localhost/{contentHash}/{artifact.ToString().ToLowerInvariant()}";
}
