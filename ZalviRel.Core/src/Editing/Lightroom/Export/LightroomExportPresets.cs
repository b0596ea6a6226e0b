using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom.Protocol;

namespace ZalviRel.Core.Editing.Lightroom.Export;

// Export-preset list persistence + built-in “factory” presets.
//
// The list is stored as one JSON blob under `SettingKey`. The blob is a simple
// `List<LightroomExportPreset>` serialized with `LightroomBridgeProtocol.Json`.
//
// Built-in fallback: when the stored blob is missing, empty or unreadable, the read
// path returns `LightroomExportPresets.Builtin`.

public static class LightroomExportPresets {
    /// <summary>Setting row key that holds the preset list.</summary>
    public const string SettingKey = "LightroomExportPresets";

    /// <summary>Built-in preset (JPEG/sRGB/quality 90, all metadata), returned when no usable
    /// list is stored.</summary>
    public static LightroomExportPreset Builtin { get; } = new(
        Id: Guid.Parse("0199a1e0-0000-7000-8000-000000000005"),
        Name: "JPEG · sRGB · 90",
        Format: LightroomExportFormat.Jpeg,
        ColorSpace: LightroomExportColorSpace.Srgb,
        JpegQuality: 90,
        TiffBitDepth: 8,
        LongEdge: null,
        Sharpening: LightroomExportSharpening.None,
        SharpeningAmount: LightroomExportSharpeningAmount.Standard,
        Metadata: LightroomExportMetadata.All,
        RemoveLocation: false);

    /// <summary>
    /// Parses the stored JSON blob into a list.
    /// A missing/empty/invalid blob returns <see cref="Builtin"/> so the UI always has
    /// something to show on first use; a non-empty, valid list is normalized entry-by-entry
    /// (clamping JPEG quality into 0–100, falling back to safe enum defaults for unknown values).
    /// </summary>
    public static IReadOnlyList<LightroomExportPreset> Parse(string? stored)
    {
        // Null, empty and whitespace-only blobs all count as missing, so first use shows the
        // built-in preset.
        if (string.IsNullOrWhiteSpace(stored))
            return [Builtin];

        List<LightroomExportPreset>? parsed;
        // Only JsonException is caught; malformed or mistyped JSON falls back to the built-in
        // preset instead of failing the read.
        try
        {
            parsed = JsonSerializer.Deserialize<List<LightroomExportPreset>>(stored, LightroomBridgeProtocol.Json);
        }
        catch (JsonException)
        {
            return [Builtin];
        }

        // A JSON "null" literal deserializes to null and "[]" to an empty list; both fall back, so
        // callers can rely on at least one entry.
        if (parsed is null || parsed.Count == 0)
            return [Builtin];

        var normalized = new List<LightroomExportPreset>();
        // Stored entries are kept in order and never merged with Builtin, so a saved list replaces
        // the built-in preset entirely.
        normalized.AddRange(parsed.Select(Normalize));
        return normalized.AsReadOnly();
    }

    /// <summary>Serializes the list into the stored blob layout — a JSON array of preset
    /// objects using <see cref="LightroomBridgeProtocol.Json"/> conventions.</summary>
    public static string Serialize(IReadOnlyList<LightroomExportPreset> presets)
        => JsonSerializer.Serialize(presets, LightroomBridgeProtocol.Json);

    /// <summary>Picks a preset by id, falling back to the first entry.</summary>
    public static LightroomExportPreset Pick(IReadOnlyList<LightroomExportPreset> presets, Guid? id)
    {
        ArgumentNullException.ThrowIfNull(presets);
        // Ids are compared as nullable, so a null id never matches and yields the first entry. The
        // list must be non-empty or indexing throws; Parse never returns an empty list.
        return presets.FirstOrDefault(preset => preset.Id == id) ?? presets[0];
    }

    /// <summary>
    /// Each field is repaired on its own, so one bad value does not discard the whole preset. For
    /// example, JpegQuality 150 becomes 100, -5 becomes 0, and a bit depth of 12 becomes 8.
    /// </summary>
    private static LightroomExportPreset Normalize(LightroomExportPreset preset) => preset with
    {
        Name = string.IsNullOrWhiteSpace(preset.Name) ? Builtin.Name : preset.Name.Trim(),
        Format = Defined(preset.Format),
        ColorSpace = Defined(preset.ColorSpace),
        JpegQuality = Math.Clamp(preset.JpegQuality, 0, 100),
        TiffBitDepth = preset.TiffBitDepth == 16 ? 16 : 8,
        LongEdge = preset.LongEdge is > 0 ? preset.LongEdge : null,
        Sharpening = Defined(preset.Sharpening),
        SharpeningAmount = Enum.IsDefined(preset.SharpeningAmount) ? preset.SharpeningAmount : LightroomExportSharpeningAmount.Standard,
        Metadata = Enum.IsDefined(preset.Metadata) ? preset.Metadata : LightroomExportMetadata.All
    };

    /// <summary>
    /// Unknown numeric enum values fall back to the enum's zero value, whichever member that is.
    /// </summary>
    private static TEnum Defined<TEnum>(TEnum value) where TEnum : struct, Enum =>
        Enum.IsDefined(value) ? value : default;
}
