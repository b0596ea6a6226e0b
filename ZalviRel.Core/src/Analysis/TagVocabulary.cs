/*
 * Holds a fixed list of short English photo phrases, grouped in the source by theme: subject,
 * event, people, location, objects, light, technique and more. The grouping comments only organise
 * the source. The list itself is one flat sequence in the order written, top to bottom across all
 * groups. It is built once, when the static class is first used, and the same instance is returned
 * on every access.
 */
namespace ZalviRel.Core.Analysis;

/// <summary>
/// The zero-shot tag vocabulary: ~160 concrete English photo terms.
/// </summary>
public static class TagVocabulary
{
    /// <summary>
    /// The property is get-only and is assigned once from a collection expression typed as
    /// IReadOnlyList&lt;string&gt;. Callers therefore cannot add, remove or replace terms through
    /// it. Reordering, inserting or removing a phrase changes the index of every later phrase, so
    /// any code that relies on a term's position sees a different list.
    /// </summary>
    public static IReadOnlyList<string> Terms { get; } =
    [
        // Subject and shot
        "portrait", "group portrait", "candid", "posed portrait", "self-portrait",
        "landscape", "cityscape", "seascape", "aerial view", "still life",
        "architecture", "interior", "street photography", "documentary", "abstract",
        "macro", "close-up", "wide shot", "detail shot", "silhouette",

        // Event and setting
        "wedding", "wedding ceremony", "wedding reception", "engagement",
        "birthday party", "concert", "festival", "conference", "trade fair",
        "product shoot", "fashion shoot", "sports event", "graduation", "funeral",
        "family gathering", "corporate headshot", "team photo", "press conference",
        "award ceremony", "workshop",

        // People and body
        "one person", "two people", "small group", "crowd", "child", "children playing",
        "baby", "couple", "bride", "groom", "musician", "dancer", "athlete",
        "speaker on stage", "chef", "worker", "elderly person", "audience",
        "hands", "face",

        // Location
        "indoors", "outdoors", "studio", "beach", "forest", "mountains", "desert",
        "field", "garden", "park", "street", "alley", "rooftop", "restaurant", "cafe",
        "bar", "kitchen", "office", "church", "museum", "stage", "backstage",
        "hotel room", "living room", "stairway", "bridge", "harbour", "lake", "river",
        "snow",

        // Objects and details
        "food", "drink", "cake", "flowers", "bouquet", "rings", "dress", "suit",
        "car", "bicycle", "motorcycle", "boat", "aeroplane", "train", "dog", "cat",
        "horse", "bird", "book", "laptop", "smartphone", "camera",
        "musical instrument", "guitar", "piano", "drums", "microphone", "furniture",
        "artwork", "sculpture",

        // Light and weather
        "golden hour", "blue hour", "daylight", "night", "sunset", "sunrise",
        "backlit", "harsh sunlight", "overcast", "rain", "fog", "artificial light",
        "candlelight", "neon light", "stage lighting", "high contrast", "low light",

        // Technique
        "black and white", "long exposure", "motion blur", "reflection",
        "shadow play", "bokeh", "fireworks", "smoke",

        // Editing
        "interview setup", "screen or monitor", "presentation slide", "whiteboard",
        "documents", "signage", "logo", "crowd from stage", "empty venue",
        "setup and rigging"
    ];
}
