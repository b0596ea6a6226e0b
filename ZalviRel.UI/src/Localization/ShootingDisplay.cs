using System.Globalization;

using Microsoft.Extensions.Localization;

using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.UI.Localization;

/// <summary>A shooting's display text. The single place a shooting's name and client meet, so any list, picker or header that names a shooting says the same thing. The string resources live on <see cref="Strings"/>; this only formats them.</summary>
public static class ShootingDisplay
{
    /// <summary>A shooting's display text: an external shooting carries its own name alone; every other one reads as its name, the project or client it belongs to and, when set, its production date, with a video shooting marked as such. A shooting without a project or a client is named as private.</summary>
    public static string Label(Shooting shooting, IStringLocalizer localizer) =>
        shooting.Kind == ShootingKind.External
            ? shooting.Title
            : (shooting.ProductionDate is { } date ? $"{shooting.Title} — {shooting.Project?.Title ?? shooting.Client?.Name ?? localizer["Clients_TypePrivate"].Value} ({date.ToString("d", CultureInfo.CurrentCulture)})" : $"{shooting.Title} — {shooting.Project?.Title ?? shooting.Client?.Name ?? localizer["Clients_TypePrivate"].Value}") + (shooting.Kind == ShootingKind.Video ? " · " + localizer["Shooting_KindVideo"].Value : "");
}
