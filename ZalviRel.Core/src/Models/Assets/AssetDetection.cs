namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// One object detection on an asset, in normalized coordinates. X/Y is the top-left
/// corner.
/// </summary>
public class AssetDetection : BaseType
{
    public Guid AssetId { get; set; }
    public Asset Asset { get; set; } = null!;
    public required string Label { get; set; }
    /// <summary>
    /// Box coordinates are fractions of the image size, so X 0.5 with Width 0.25 spans the
    /// middle-right quarter.
    /// </summary>
    public double Confidence { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
