namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// The video asset subtype.
/// </summary>
public class Video : Asset
{
    /// <summary>
    /// Duration is always set; codec and frame rate stay null when not read.
    /// </summary>
    public TimeSpan Duration { get; set; }
    public string? VideoCodec { get; set; }
    public double? FrameRate { get; set; }
}
