using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// The one canonical serializer configuration for this codebase's published catalog snapshots — the wire
/// format both the producer and the consumer must agree on, in both directions.
/// </summary>
public static class CatalogWireFormat {
    /// <summary>Adds the <see cref="Asset"/> hierarchy's <c>$type</c> subtypes — <c>video</c>/<c>audio</c> — to a
    /// resolved type-info, for the one type that's a polymorphic base. Plain <c>DefaultJsonTypeInfoResolver</c>
    /// modifier rather than <c>[JsonPolymorphic]</c>/<c>[JsonDerivedType]</c> attributes on <see cref="Asset"/> itself.</summary>
    static void DeclareAssetSubtypes(JsonTypeInfo typeInfo) {
        // Every other type keeps the default resolution; only the Asset base gets polymorphism
        // options, so a declared Video is serialized without a "$type" discriminator.
        if (typeInfo.Type != typeof(Asset)) {
            return;
        }

        // The discriminator strings are part of the wire contract, so renaming "video" or "audio"
        // stops the other side from reading existing snapshots.
        typeInfo.PolymorphismOptions = new JsonPolymorphismOptions {
            DerivedTypes = {
                // GENERATED-BLOCK:ASSET-DERIVED-TYPES:BEGIN
                new JsonDerivedType(typeof(Video), "video"),
                new JsonDerivedType(typeof(Audio), "audio"),
                // GENERATED-BLOCK:ASSET-DERIVED-TYPES:END
            }
        };
    }

    /// <summary>The canonical options instance — built once (<c>JsonSerializerOptions</c> caches its own
    /// reflection metadata after first use). Uses the <see cref="DefaultJsonTypeInfoResolver"/> modifier
    /// <see cref="DeclareAssetSubtypes"/> for the asset subtypes.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        // Enums travel as their string names (`MediaType.Video` → `"Video"`) not their underlying integers,
        // making the published JSON self-describing. Reading is case-insensitive by
        // default, so a hand-edited `"mediaType":"video"` deserializes without ceremony.
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver {
            Modifiers = { DeclareAssetSubtypes }
        }
    };
}
