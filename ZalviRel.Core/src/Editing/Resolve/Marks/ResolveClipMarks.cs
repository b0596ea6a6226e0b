using System.Collections.Generic;

namespace ZalviRel.Core.Editing.Resolve.Marks;

/// <summary>
/// One clip's resolved marks, in the three shapes DaVinci stamps them: the star
/// level (the flag's, which Resolve draws), the good-take keyword (which it does
/// not), and the clip colour name.
///
/// <see cref="Rating"/> and <see cref="GoodTake"/> arrive here
/// already reconciled the way the sidecar and the Media Library view agree on
/// them: rating stars give way to flags, four stars or more is a good take, a
/// reject overrules both, and an explicit favourite overrules even that. Colour
/// and keywords are the clip's own, which stars and clips keep independently
/// (the same distinction XMP's flag, label and subject tags draw).
/// </summary>
public sealed record ResolveClipMarks(
    int Rating,
    bool GoodTake,
    IReadOnlyList<string> Keywords,
    string? ClipColor);
