namespace ZalviRel.Core.Editing.Lightroom.Export
{
    /// <summary>
    /// An export preset: the format and geometry plus the quality, output sharpening and metadata handling the
    /// export writes. No file naming or destination.
    /// </summary>
    public sealed record LightroomExportPreset(
        Guid Id,
        string Name,
        LightroomExportFormat Format,
        LightroomExportColorSpace ColorSpace,
        int JpegQuality,
        int TiffBitDepth,
        int? LongEdge,
        LightroomExportSharpening Sharpening,
        LightroomExportSharpeningAmount SharpeningAmount,
        LightroomExportMetadata Metadata,
        bool RemoveLocation);
}
