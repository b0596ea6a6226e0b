/*
 * Groups the inputs for catalog write operations as immutable records nested in one static class,
 * so each caller builds the same shape for a given operation. The records hold data only: none has
 * a body or validates its arguments, so ranges and emptiness are left to whatever consumes them.
 * Each record compares by value over its members, but collection and array members compare by
 * reference.
 */
using System;
using System.Collections.Generic;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Work;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// The write-side intents of the catalog module.
/// </summary>
///
/// <remarks>
/// <para>
/// Named operation inputs so ingest, the UI, a listener and a plugin each build the same shape.
/// </para>
/// </remarks>
public static class CatalogRequests
{
    /// <summary>A bulk shooting assignment across multiple assets.</summary>
    public sealed record BulkShooting(
        System.Collections.Generic.IReadOnlyCollection<Guid> AssetIds,
        Guid ShootingId);

    /// <summary>Assigns a tag to multiple assets.</summary>
    public sealed record BulkTag(
        System.Collections.Generic.IReadOnlyCollection<Guid> AssetIds,
        string TagName);

    /// <summary>
    /// ColorLabel is nullable, so a request may carry no label at all, and the record places no
    /// limit on the string.
    /// </summary>
    public sealed record BulkColorLabel(
        System.Collections.Generic.IReadOnlyCollection<Guid> AssetIds,
        string? ColorLabel);

    /// <summary>A disk-tree move/rename rebind.</summary>
    public sealed record Relocation(Guid ShootingId, string FileName, string RelativePath, string? EditedRelativePath);

    /// <summary>A single file move/rename rebind.</summary>
    public sealed record AssetRelocation(
        Guid AssetId,
        Guid ShootingId,
        string FileName,
        string RelativePath,
        string? EditedRelativePath);

    /// <summary>An atomic bundle of file moves.</summary>
    public sealed record BulkRelocation(IReadOnlyList<AssetRelocation> Relocations);
    /// <summary>
    /// The nullable rating has no range check here, so any int or null can be constructed.
    /// </summary>
    public sealed record Rating(int? Value);
    public sealed record BulkRating(IReadOnlyCollection<Guid> AssetIds, int? Rating);
    public sealed record BulkRetention(IReadOnlyCollection<Guid> AssetIds, AssetRetention Retention);
    public sealed record BulkEditorPick(IReadOnlyCollection<Guid> AssetIds, EditorPick? Pick);
    public sealed record AssetTagNames(Guid AssetId, IReadOnlyList<string> TagNames);
    /// <summary>
    /// One TagSource applies to the whole batch, while each AssetTagNames entry carries its own
    /// list of names for its asset.
    /// </summary>
    public sealed record BulkTags(TagSource Source, IReadOnlyCollection<AssetTagNames> Assets);
    public sealed record AssetLook(Guid AssetId, string ContentHash);
    public sealed record ArchiveState(StorageLocation Location, Guid? ArchiveTargetId);
    public sealed record EditedVersion(string? EditedContentHash, string EditedRelativePath);
    public sealed record FolderMove(Guid ShootingId, string OldFolder, string NewFolder);
    /// <summary>
    /// HostId defaults to null, so callers can build a lock request from the first three values
    /// alone.
    /// </summary>
    public sealed record EditingLock(Guid Owner, string OwnerName, bool TakeOver, Guid? HostId = null);
    public sealed record PendingWork(
        Guid HostId,
        IReadOnlyCollection<HostWorkKind> Kinds,
        IReadOnlyCollection<HostAnalyzerDescriptor> Analyzers);
    /// <summary>
    /// Lease is taken as given; a zero or negative TimeSpan is not rejected here.
    /// </summary>
    public sealed record ClaimWork(HostWorkKind Kind, Guid ShootingId, Guid HostId, TimeSpan Lease);

    public sealed record StartRun(
        HostWorkKind Kind,
        Guid ShootingId,
        string ShootingTitle,
        Guid HostId,
        string HostName,
        int Total);

    /// <summary>
    /// Done and Total are not checked against each other, so Done 5 with Total 3 is constructible.
    /// </summary>
    public sealed record ReportRun(int Done, int Total);
    public sealed record FinishRun(WorkRunOutcome Outcome, int Done);
    public sealed record MediaPublished(DateTime CompletedAt);
    public sealed record LightroomBackedUp(DateTime BackedUpAt);
    public sealed record ResolveBackedUp(DateTime BackedUpAt);

    /// <summary>
    /// A single VerifiedAt timestamp covers every copy in the batch.
    /// </summary>
    public sealed record RegisterCopies(
        AssetCopyKind Kind,
        Guid TargetId,
        IReadOnlyCollection<AssetCopyRecord> Copies,
        DateTime VerifiedAt);

    public sealed record RemoveCopies(AssetCopyKind Kind, Guid TargetId, IReadOnlyCollection<Guid> AssetIds);

    /// <summary>Perceptual analysis results.</summary>
    public sealed record Sharpness(double? Score);

    public sealed record PerceptualHash(string Value);
    /// <summary>
    /// Vector is a byte array, so two Embedding values with equal bytes in different arrays are not
    /// equal, and changes to the array after construction show through the record.
    /// </summary>
    public sealed record Embedding(byte[] Vector, string ModelKey);
    public sealed record AnalysisCompleted(AssetAnalysisKind Kind, string ModelKey);
}
