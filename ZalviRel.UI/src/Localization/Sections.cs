using System;
using System.Collections.Generic;

namespace ZalviRel.UI.Localization
{
    /// <summary>
    /// Erste URL-Segmente (ohne Beachtung der Groß-/Kleinschreibung) auf ihren Nav_*-Ressourcenschlüssel.
    /// Geteilt von App Bar und Platzhalterseite.
    /// </summary>
    public static class Sections
    {
        /// <summary>
        /// Keys are first path segments compared case-insensitively, so "Clients" and "clients"
        /// both match. The empty key covers the base URL, whose relative path is "". Unknown
        /// segments are shown raw by callers.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> LabelKeyBySegment =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [""] = "Nav_Dashboard",
                ["clients"] = "Nav_Clients",
                ["projects"] = "Nav_Projects",
                ["shootings"] = "Nav_Shootings",
                ["assets"] = "Nav_Assets",
                ["ingest"] = "Nav_Ingest",
                ["archive"] = "Nav_Archive",
                ["settings"] = "Nav_Settings",
            };
    }
}
