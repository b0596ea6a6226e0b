/*
 * Records for Lightroom catalog transfers: a push result with status, catalog hash and per-file
 * failures, a restore result with optional timestamps, and upload pairs of cloud-relative and
 * local paths.
 */
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Core.Storage.LightroomCatalog;

/// <summary>Ergebnis eines Katalog-Uploads.</summary>
public sealed record LightroomCatalogPushResult(LightroomCatalogPushStatus Status, string CatalogHash,
    IReadOnlyList<ShootingTransferFailure> Failed);

public sealed record LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus Status,
    DateTime? CloudBackedUpAt = null, DateTime? LocalChangedAt = null);

/// <summary>Ein hochzuladender Pfad relativ zum Cloud-Wurzelordner.</summary>
public sealed record LightroomCatalogUpload(string RelativePath, string SourcePath);
