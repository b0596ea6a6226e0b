using ZalviRel.Core.Enums.Media;

namespace ZalviRel.UI.Services;

public interface IFolderPicker
{
    bool IsSupported { get; }

    Task<string?> PickFolderAsync(string? title = null);
}

public interface IThumbnailUrlProvider
{
    string GetThumbnailUrl(string contentHash);
    string GetPreviewUrl(string contentHash);
    string GetProxyUrl(string contentHash, ProxyArtifact artifact);
}
