namespace ZalviRel.Core.Materials;

/// <summary>A material whose file was purged, known by its content hash.</summary>
/// <param name="ContentHash">The content hash of the lost file.</param>
public sealed record PurgedMaterial(string ContentHash);
