using System;

namespace ZalviRel.Editors.Lightroom.Looks;

/// <param name="AssetId">The asset the look belongs to.</param>
/// <param name="Path">The picture <b>Lightroom</b> rendered, on disk — readable only through <c>lrdata:</c> inside Lightroom's sandbox.</param>
public sealed record LightroomLookFile(Guid AssetId, string Path);
