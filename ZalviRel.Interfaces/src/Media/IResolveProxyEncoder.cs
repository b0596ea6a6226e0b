namespace ZalviRel.Interfaces.Media;

/// <summary>
/// Encodes one low-resolution proxy for a shooting's Resolve media — the first administrator-selected
/// compressed H.264 AVC, H.265 HEVC or AV1 tier, applying
/// exactly <c>angleX480</c> or <c>angleX540</c>. Every selected media-pool clip needs one; logical
/// duplicates and collection offsets may share one, and each selected comparison result becomes a
/// separate <c>_C01</c>, <c>_C02</c> and so on.
/// </summary>
public interface IResolveProxyEncoder
{
    /// <summary>Writes the shooting cache's proxy MP4 for a source MP4 when one analysis result selected the focused variant only.</summary>
    /// <returns><c>true</c> when a proxy now exists; <c>false</c> when the source needs none.</returns>
    /// <exception cref="Exception">When an FFmpeg era required to decode the source is missing, or the encode fails.</exception>
    Task<bool> EncodeAsync(
        string sourcePath, string proxyPath, CancellationToken cancellationToken = default);
}
