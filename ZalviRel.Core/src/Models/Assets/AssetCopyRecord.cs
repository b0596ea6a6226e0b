namespace ZalviRel.Core.Models.Assets;

/// <summary>One verified copy as an operator payload names it.</summary>
public sealed record AssetCopyRecord(
    Guid AssetId,
    long? SizeBytes = null,
    string? ExternalId = null);
