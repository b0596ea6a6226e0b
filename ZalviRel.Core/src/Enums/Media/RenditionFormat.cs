namespace ZalviRel.Core.Enums.Media;

public enum RenditionFormat
{
    Avif,

    /// <summary>Fallback for runtimes without AVIF encoding (Android).</summary>
    Jpeg
}
