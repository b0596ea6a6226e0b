using ZalviRel.Core.Models.Materials;

namespace ZalviRel.Core.Materials;

/// <summary>
/// The outcome of adding one source file as a material.
/// </summary>
/// <param name="SourcePath">The path of the source file the material was added from.</param>
/// <param name="Status">How the addition went.</param>
/// <param name="Material">The material added from the source, when the addition succeeded.</param>
public sealed record MaterialAddResult(
	string SourcePath,
	MaterialAddStatus Status,
	Material? Material = null);
