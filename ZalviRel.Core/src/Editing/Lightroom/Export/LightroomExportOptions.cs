/*
 * Export choices for Lightroom: colour space, file format, metadata scope, sharpening target and
 * sharpening strength. Each enum's first member is its default value.
 */
namespace ZalviRel.Core.Editing.Lightroom.Export;

public enum LightroomExportColorSpace
{
    Srgb,
    AdobeRgb,
    DisplayP3
}

public enum LightroomExportFormat
{
    Jpeg,
    Tiff
}

public enum LightroomExportMetadata
{
    CopyrightOnly,
    CopyrightAndContact,
    AllExceptCameraRaw,
    All
}

public enum LightroomExportSharpening
{
    None,
    Screen,
    Matte,
    Glossy
}

public enum LightroomExportSharpeningAmount
{
    Low,
    Standard,
    High
}
