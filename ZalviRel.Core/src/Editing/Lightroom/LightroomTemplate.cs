namespace ZalviRel.Core.Editing.Lightroom;

/// <summary>
/// A Lightroom Catalog Template produced for a shoot: its path, format version and Lightroom
/// version.
/// </summary>
public sealed record LightroomTemplate(
    string Path,
    int FormatVersion,
    string LightroomVersion
);
