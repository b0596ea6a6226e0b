/*
 * A list of model descriptors, with one shared empty manifest.
 */
namespace ZalviRel.Core.Analysis;

public sealed record ModelManifest(IReadOnlyList<ModelDescriptor> Models)
{
    public static ModelManifest Empty { get; } = new([]);
}
