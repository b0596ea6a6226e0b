/*
 * Describes one photo to open: its asset id, content hash, file path and state.
 */
using System;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomOpenPhoto(
    Guid AssetId,
    string ContentHash,
    string Path,
    LightroomPhotoState State);
