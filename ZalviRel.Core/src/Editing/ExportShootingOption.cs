/*
 * A shooting offered for export selection, by id and display name.
 */
using System;

namespace ZalviRel.Core.Editing;

public sealed record ExportShootingOption(Guid Id, string Name);
