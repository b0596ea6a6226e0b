using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;

namespace ZalviRel.Core.Storage.Transfer;

/// <summary>
/// The manifest of one shooting as it is pushed from a Shooting Device to the Media Library.
///
/// <para>
/// It carries everything the Library needs to convert the push into authoritative state exactly:
/// the shooting, its metadata, and for every finalized asset the content hash, the retention and
/// the already-extracted capture metadata. The Library never has to re-read the source files, open
/// camera media or re-parse cloud exports — the manifest is the hand-off.
/// </para>
///
/// <para>
/// The version is explicit so the contract can evolve without each side guessing what a missing
/// field means. The Library refuses a manifest with a version it does not understand rather than
/// half-confirming it, and the Shooting Device keeps the shooting waiting.
/// </para>
///
/// Pure Core so the client and the Library decode to the same type.
/// </summary>
public sealed record ShootingManifest
{
    /// <summary>The only version this build speaks. Single-user / single-machine: no negotiation.</summary>
    public const int CurrentVersion = 1;

    /// <summary>The handshake the Library reads first, to refuse an incompatible manifest early.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Every field from here to SourceDeviceName is the shooting's own details; only ShootingId and
    /// Title must be present, the rest stay null when unknown.
    /// </summary>
    public required Guid ShootingId { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public string? Location { get; init; }
    public DateTime? ProductionDate { get; init; }
    public string? ClientName { get; init; }
    public string? ProjectName { get; init; }
    public ShootingKind? Kind { get; init; }
    public string? SourceDeviceName { get; init; }

    /// <summary>When the push was made, on the Shooting Device.</summary>
    public DateTime PushedAtUtc { get; init; }

    /// <summary>Every finalized asset, in capture order.</summary>
    public IReadOnlyList<ShootingManifestAsset> Assets { get; init; } = Array.Empty<ShootingManifestAsset>();

    /// <summary>Files filed against the shooting that are not media assets — the reports.</summary>
    public IReadOnlyList<ShootingManifestArtefact> Artefacts { get; init; } = Array.Empty<ShootingManifestArtefact>();

    /// <summary>The total byte count announced, for the session's metrics.</summary>
    public long TotalBytes => Assets.Sum(asset => asset.SizeBytes);

    /// <summary>
    /// The manifest's JSON shape.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// One asset as it goes into the manifest: where it starts in the shooting folder per the library
/// layout, and its authoritative content hash.
/// </summary>
public sealed record ShootingManifestAsset
{
    /// <summary>The authoritative hash, once the file's bytes have been finalized.</summary>
    public required string ContentHash { get; init; }

    /// <summary>
    /// FileName and FileExtension are required on every asset, so a manifest without them does not
    /// deserialize.
    /// </summary>
    public required string FileName { get; init; }
    public required string FileExtension { get; init; }
    /// <summary>
    /// TotalBytes on the manifest is the sum of this value over every asset; the artefacts' sizes
    /// are not counted.
    /// </summary>
    public long SizeBytes { get; init; }
    /// <summary>
    /// With the manifest's options these enums travel as names rather than numbers, so the two
    /// sides agree on names, not on ordinal order.
    /// </summary>
    public AssetMediaType MediaType { get; init; }
    /// <summary>
    /// The retention travels with each asset, so the Library takes it from the manifest and never
    /// has to decide it.
    /// </summary>
    public AssetRetention Retention { get; init; }

    /// <summary>
    /// The hash of the asset's finished sidecar (.ingest.json), when it had one — Backup assets
    /// do not. The Library confirms it alongside the asset.
    /// </summary>
    public string? SidecarContentHash { get; init; }

    /// <summary>The already-extracted capture metadata, so the Library never re-reads the file.</summary>
    public CaptureMetadata Metadata { get; init; } = CaptureMetadata.Empty;

    /// <summary>The clip's duration, when known.</summary>
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// A non-media file filed against the shooting — a report document.
/// </summary>
public sealed record ShootingManifestArtefact
{
    /// <summary>
    /// The report's location relative to the shooting, not a media file name; artefacts carry no
    /// retention or metadata.
    /// </summary>
    public required string RelativePath { get; init; }
    public required string ContentHash { get; init; }
    /// <summary>
    /// Artefact sizes are announced per file but stay out of the manifest's TotalBytes.
    /// </summary>
    public long SizeBytes { get; init; }
}
