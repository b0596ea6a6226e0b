/*
 * Flat shooting summary with text fields, built from a Shooting model by From.
 */
using System;
using System.Globalization;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomShooting(
    Guid Id,
    string Title,
    string? Date,
    string? Client,
    string? Project)
{
    /// <summary>
    /// Date uses the invariant culture and yyyy-MM-dd, so the text is the same on any machine;
    /// Client prefers the shooting's own client and falls back to the project's client, and each
    /// optional field is null when its source is missing.
    /// </summary>
    public static LightroomShooting From(Shooting shooting) => new(
        Id: shooting.Id,
        Title: shooting.Title,
        Date: shooting.ProductionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Client: shooting.Client?.Name ?? shooting.Project?.Client?.Name,
        Project: shooting.Project?.Title);
}
