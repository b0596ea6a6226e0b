using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// A point-in-time "this catalog collection changed" signal. Transport-neutral by design: a producer publishes a
/// payload string (see <see cref="ForArea"/> / <see cref="ForCollection"/>) that a consumer turns back into an event
/// via <see cref="TryParse"/>. Events compare by value (sender, kind, area and id).
/// </summary>
/// <param name="Sender">Who published the signal.</param>
/// <param name="Kind">What kind of change this is.</param>
/// <param name="Area">The catalog collection that changed.</param>
/// <param name="Id">The specific entity changed, when there is one. <see cref="Guid.Empty"/> for an area-wide
/// signal; <see cref="CatalogEventKind.CollectionRepublished"/> always carries a real id here.</param>
public readonly record struct CatalogEvent(string Sender, CatalogEventKind Kind, CatalogArea Area, Guid Id) {
    /// <summary>Formats the payload for an area-wide signal (no specific id).</summary>
    public static string ForArea(string sender, CatalogArea area) => $"{sender}|a|{area}";

    /// <summary>Formats the payload for a republished collection.</summary>
    public static string ForCollection(string sender, Guid collectionId) => $"{sender}|c|{collectionId:N}";

    // Parse/format helpers — transport-neutral, using `|` delimiters. `area` travels as its enum's own
    // `ToString()`/`Enum.TryParse` text (case sensitive) so a consumer rejects a payload it doesn't recognize
    // rather than silently routing it wrong.

    /// <summary>Fixed grammar: `{sender}|a|{Area}` or `{sender}|c|{collectionIdN}`, split on `|`; no JSON
    /// library needed.</summary>
    public static bool TryParse(string payload, out CatalogEvent result) {
        // Leaves the out value at default whenever the payload is rejected, so callers never see a
        // half-built event.
        result = default;

        if (string.IsNullOrEmpty(payload))
            return false;

        // Splitting on '|' means a sender containing '|' shifts the fields, so the kind and value
        // are read from the wrong parts and the payload is usually rejected.
        var parts = payload.Split('|');
        // Needs sender, kind and value; extra trailing parts are tolerated and ignored, and an
        // empty sender is rejected.
        if (parts.Length < 3 || parts[0].Length == 0)
            return false;

        switch (parts[1]) {
            case "a" when Enum.TryParse<CatalogArea>(parts[2], out var area):
                result = new CatalogEvent(parts[0], CatalogEventKind.Area, area, Guid.Empty);
                return true;

            // Only the 32-hex-digit "N" form written by ForCollection is accepted; a hyphenated or
            // braced Guid fails here.
            case "c" when Guid.TryParseExact(parts[2], "N", out var id):
                // A republish payload carries no area, so Area is pinned to Clients; events then
                // compare equal by sender and id alone.
                result = new() {
                    Sender = parts[0],
                    Kind = CatalogEventKind.CollectionRepublished,
                    Area = CatalogArea.Clients,
                    Id = id
                };
                return true;
        }

        // An unknown kind letter, an unrecognized area name or a malformed id all end here.
        return false;
    }
}
