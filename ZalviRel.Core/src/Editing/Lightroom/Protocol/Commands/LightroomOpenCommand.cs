/*
 * Open command with shooting details, photos and catalog path; omitted arguments leave Show true
 * and Looks null.
 */
using System;
using System.Collections.Generic;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomOpenCommand(
   LightroomShooting Shooting,
   IReadOnlyList<LightroomOpenPhoto> Photos,
   string CatalogPath,
   bool Show = true,
   IReadOnlyList<Guid>? Looks = null);
