using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Materials;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// The host-resident studio materials: overlay PNGs and backdrop JPEGs
/// the photographer places over the stage, and cube LUT files applied at export.
/// <para/>
/// Adding copies the source file bytes unchanged, so content_hash equals the source.
/// </summary>
public interface IMaterialLibrary
{
    /// <summary>The material folder itself, for the app's event log.</summary>
    string Folder { get; }

    /// <summary>
    /// The absolute local file paths of material of the kind actually present in the host folder,
    /// in file order; never null; may be empty.
    /// </summary>
    IReadOnlyList<string> LocalPaths(MaterialKind kind);

    /// <summary>
    /// Whether the material has its bytes where this host reads them.
    /// </summary>
    bool IsLocal(Material material);

    /// <summary>
    /// Copies local files into the material folder; the source file name is the display name.
    /// Overlays must keep text away from the photo's edges.
    /// </summary>
    /// <returns>Receipts aligned one-to-one with the sources.</returns>
    Task<IReadOnlyList<MaterialAddResult>> AddAsync(MaterialKind kind, IReadOnlyList<string> sourcePaths, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronizes the material folder and the catalog (the folder is the truth — files
    /// the folder lost get their rows softly deleted).
    /// </summary>
    Task SyncAsync(CancellationToken cancellationToken = default);
}
