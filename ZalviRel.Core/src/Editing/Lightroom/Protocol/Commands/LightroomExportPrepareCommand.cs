/*
 * Command carrying only the ids of the assets to prepare for export.
 */
using System;
using System.Collections.Generic;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomExportPrepareCommand(IReadOnlyList<Guid> AssetIds);
