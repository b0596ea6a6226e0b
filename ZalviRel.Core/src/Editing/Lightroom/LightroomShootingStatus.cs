namespace ZalviRel.Core.Editing.Lightroom;

/// <summary>
/// A shoot's Lightroom side: the library counters, whether the catalog is connected, and the
/// Smart Previews and local originals with their size on disk.
/// </summary>
public sealed record LightroomShootingStatus(
    LightroomCounters Counters,
    bool Connected,
    int? SmartPreviews,
    int LocalOriginals,
    long LocalBytes
);
