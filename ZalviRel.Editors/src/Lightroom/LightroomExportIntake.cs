using ZalviRel.Core.Editing;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/// <summary>The answer to a Lightroom export.</summary>
public sealed record LightroomExportAnswer(ExportIntakeStatus Status, string? Path);

/// <summary>
/// Takes exports into the studio from Lightroom, one export at a time.
/// </summary>
public sealed partial class LightroomExportIntake : IDisposable
{
  private readonly IServiceScopeFactory _scopes;
  private readonly ILogger<LightroomExportIntake> _logger;
  /// <summary>
  /// One export is taken at a time: the semaphore lets a single AcceptAsync run, and later calls
  /// wait their turn.
  /// </summary>
  private readonly SemaphoreSlim _exports = new(1, 1);

  public LightroomExportIntake(IServiceScopeFactory scopes, ILogger<LightroomExportIntake> logger)
  {
    _scopes = scopes;
    _logger = logger;
  }

  /// <summary>
  /// Asks for the originals of the shootings of the photos whose original is not here, so that a
  /// Lightroom export of them can be taken into the studio. Nothing is asked for where the original
  /// is already here. Gives the photos whose original is still not here.
  /// </summary>
  public async Task<IReadOnlyList<Guid>> EnsureOriginalsAsync(IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken)
  {
    // The scope lives for the whole call, so every repository and service below comes from the
    // same scope.
    using var scope = _scopes.CreateScope();
    var photos = await scope.ServiceProvider.GetRequiredService<IAssetRepository>().GetByIdsAsync(assetIds, cancellationToken);
    var roots = await scope.ServiceProvider.GetRequiredService<ILocalFolderRepository>().GetLocationsAsync(Guid.Empty, cancellationToken);
    var copies = scope.ServiceProvider.GetRequiredService<ILocalCopyService>();

    // Asking once per shooting keeps what is asked for to one transfer per shooting, where one per
    // exported photo would be one per export.
    foreach (var shootingId in photos.Where(photo => !LightroomEditingService.IsHere(roots, photo)).Select(photo => photo.ShootingId).OfType<Guid>().Distinct())
    {
      try
      {
        // The shooting's files are brought back from the cloud storage as one transfer.
        var result = await copies.RestoreAsync(shootingId, cancellationToken: cancellationToken);
        LogFetched(_logger, shootingId, result.Transferred, result.Failed.Count);
      }
      catch (Exception exception)
      {
        // A failed shooting is logged and passed over, so the other shootings are still asked for;
        // the photos it left behind show up in the list given back.
        LogFetchFailed(_logger, shootingId, exception);
      }
    }

    // What could not be fetched is told by what is still gone.
    photos = await scope.ServiceProvider.GetRequiredService<IAssetRepository>().GetByIdsAsync(assetIds, cancellationToken);
    // Photos that are not found by id are not in this list, and neither are photos whose original
    // is here.
    return photos.Where(photo => !LightroomEditingService.IsHere(roots, photo)).Select(photo => photo.Id).ToArray();
  }

  /// <summary>Takes the export of the photo.</summary>
  public async Task<ExportIntakeResult> AcceptAsync(Guid assetId, string fileName, Stream content, bool needsOriginal, CancellationToken cancellationToken)
  {
    // The scope is made before the wait, so a cancelled wait still disposes it.
    using var scope = _scopes.CreateScope();
    var services = scope.ServiceProvider;

    // The wait comes before the try, so a cancelled wait never reaches the Release in finally and
    // the count stays right.
    await _exports.WaitAsync(cancellationToken);
    try
    {
      var photo = await services.GetRequiredService<IAssetRepository>().GetByIdAsync(assetId, cancellationToken)
        ?? throw new InvalidOperationException($"The asset {assetId} does not exist.");
      // Only the first configured location is used; with none, the export cannot be taken and the
      // call throws.
      var root = (await services.GetRequiredService<ILocalFolderRepository>().GetLocationsAsync(Guid.Empty, cancellationToken)).FirstOrDefault()
        ?? throw new InvalidOperationException("No local working directory is configured.");
      // The export's own extension is told for, so that the picture is stored as the type it is;
      // without one it is stored as the edited picture's usual format.
      var format = Path.GetExtension(fileName) is { Length: > 1 } extension ? extension.ToLowerInvariant() : null;

      LightroomExportTaken result;
      try
      {
        // A missing original is told by FileNotFoundException; for a RAW photo an
        // InvalidOperationException is not caught here and reaches the caller.
        result = await services.GetRequiredService<LightroomEditingService>().AcceptExportAsync(photo, root, content, needsOriginal, format, cancellationToken);
      }
      catch (FileNotFoundException)
      {
        LogOriginalMissing(_logger, assetId);
        return new ExportIntakeResult(ExportIntakeStatus.OriginalMissing, assetId, null!);
      }
      catch (InvalidOperationException) when (!ZalviRel.Core.Ingest.Files.MediaFileTypes.IsRawPhoto(photo.FileExtension))
      {
        // For an ordinary picture, what was given is not in a format the studio reads.
        LogNotTaken(_logger, assetId, ExportIntakeStatus.UnsupportedFormat);
        return new ExportIntakeResult(ExportIntakeStatus.UnsupportedFormat, assetId, null!);
      }

      // The backup is queued before the created files are checked, so the shooting is queued even
      // when the answer turns out to be AssetNotFound.
      if (result.Asset.ShootingId is { } shootingId)
      {
        try
        {
          services.GetRequiredService<IBackupQueue>().Enqueue(shootingId);
        }
        catch (Exception exception)
        {
          // The picture is safe without a copy of the render where the shooting is kept: only the
          // operation to make one did not take, and the next backup of the shooting writes it.
          _logger.LogWarning(exception, "Could not queue a copy of a Lightroom export where the shooting is kept.");
        }
      }

      // Zero files created, where the photo has no shooting to place the export in, gives AssetNotFound.
      if (result.FilesCreated == 0)
      {
        LogNotTaken(_logger, assetId, ExportIntakeStatus.AssetNotFound);
        return new ExportIntakeResult(ExportIntakeStatus.AssetNotFound, assetId, null!);
      }

      return new ExportIntakeResult(ExportIntakeStatus.Linked, result.Asset.Id, result.Asset.EditedContentHash!, result.StoredPath);
    }
    finally
    {
      // The semaphore is released on every path, returns and throws alike, so the next export is
      // not held up.
      _exports.Release();
    }
  }

  public void Dispose() => _exports.Dispose();

  [LoggerMessage(Level = LogLevel.Information, Message = "Fetched originals of shooting {ShootingId} for a Lightroom export: {Transferred} fetched, {Failed} failed.")]
  private static partial void LogFetched(ILogger logger, Guid shootingId, int transferred, int failed);

  [LoggerMessage(Level = LogLevel.Warning, Message = "Could not fetch the originals of shooting {ShootingId} for a Lightroom export.")]
  private static partial void LogFetchFailed(ILogger logger, Guid shootingId, Exception exception);

  [LoggerMessage(Level = LogLevel.Warning, Message = "A Lightroom export of asset {AssetId} needed the original, and it is not on this device.")]
  private static partial void LogOriginalMissing(ILogger logger, Guid assetId);

  [LoggerMessage(Level = LogLevel.Warning, Message = "A Lightroom export of asset {AssetId} was not taken: {Status}.")]
  private static partial void LogNotTaken(ILogger logger, Guid assetId, ExportIntakeStatus status);
}
