namespace ZalviRel.Core.Ingest.Inventory;

/// <summary>The folders a discovery found worth importing, and the ones it could not read.</summary>
public sealed record InventoryDiscoveryResult
{
    public required IReadOnlyList<InventoryCandidate> Candidates { get; init; }

    public required IReadOnlyList<string> UnreadablePaths { get; init; }
}

/// <summary>Discovery progress: folders searched so far and the one being searched.</summary>
public sealed record InventoryDiscoveryProgress(int FoldersScanned, string CurrentPath);

/// <summary>One folder to import as a shooting, with the title, client and project it goes to
/// and the media files it holds.</summary>
public sealed record InventoryImportEntry(string FolderPath, string Title, Guid? ClientId, Guid? ProjectId, int FileCount);

/// <summary>Import progress: the folder and file counts, and the current folder's title and
/// file progress when one is under way.</summary>
public sealed record InventoryImportProgress(
    int FoldersDone,
    int FoldersTotal,
    string? FolderTitle,
    IngestProgress? File,
    int FilesDone,
    int FilesTotal);

/// <summary>What became of one folder: the shooting it went into (none when nothing was
/// imported), the counts, and the error that stopped it.</summary>
public sealed record InventoryImportFolderResult(
    string FolderPath,
    Guid? ShootingId,
    int ImportedCount,
    int SkippedCount,
    int FailedCount,
    string? Error,
    int ReturningCount);

/// <summary>The outcome of an import inventory, folder by folder.</summary>
public sealed record InventoryImportResult
{
    public required IReadOnlyList<InventoryImportFolderResult> Folders { get; init; }

    public bool Cancelled { get; init; }

    public int ShootingCount => Folders.Count(folder => folder.ShootingId is not null);

    public int ImportedCount => Folders.Sum(folder => folder.ImportedCount);

    public int FailedCount => Folders.Count(folder => folder.Error is not null) + Folders.Sum(folder => folder.FailedCount);

    public int ReturningCount => Folders.Sum(folder => folder.ReturningCount);
}
