using ZalviRel.Core.Editing;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// Takes rendered files back in from an editor, either into a chosen shooting as new assets or in
/// place of an existing asset's bytes.
/// </summary>
public interface IExportIntakeService
{
    /// <summary>Lists shootings for import selection even when Studio Settings disable guessed chronology.</summary>
    Task<IReadOnlyList<ExportShootingOption>> ListShootingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists one rendered file against an explicit remote shooting selected by the user.</summary>
    Task<ExportIntakeResult> AcceptExportAsync(
        Guid shootingId,
        string originalName,
        string uploadedFileName,
        Stream content,
        CancellationToken cancellationToken = default);

    /// <summary>Replaces the persisted bytes of an existing asset while preserving its identity.</summary>
    Task<ExportIntakeResult> AcceptForAssetAsync(
        Guid assetId,
        string fileName,
        Stream content,
        CancellationToken cancellationToken = default);
}
