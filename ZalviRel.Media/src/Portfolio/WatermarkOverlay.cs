using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Media.Portfolio;

/// <summary>
/// One decoded+resized watermark logo: <c>Bytes</c> holds the image data and
/// <c>Key</c> uniquely identifies it.
/// </summary>
internal sealed record WatermarkOverlay(byte[] Bytes, string Key);
