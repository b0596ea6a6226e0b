using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// One ingested file: a photograph, an audio recording, or a video clip. The subtype is
/// Photo (the base), <see cref="Video"/> or <see cref="Audio"/>.
/// </summary>
public class Asset : BaseType
{
    /// <summary>
    /// The owning shooting, or <see langword="null"/> for an asset without one.
    /// </summary>
    public Guid? ShootingId { get; set; }

    /// <summary>
    /// The shooting this asset belongs to.
    /// </summary>
    public Shooting? Shooting { get; set; } = null!;

    /// <summary>
    /// The lowercase hex SHA-256 of the original file.
    /// </summary>
    public required string ContentHash { get; set; }
    /// <summary>
    /// FileExtension decides RAW detection in AssetDisplay.AwaitsLook.
    /// </summary>
    public required string FileName { get; set; }
    public required string FileExtension { get; set; }

    /// <summary>
    /// The folder this copy sits in, relative to the shoot directory, or
    /// <see langword="null"/> where it is not known yet.
    /// </summary>
    public string? RelativePath { get; set; }

    /// <summary>
    /// The asset's own dimensions.
    /// </summary>
    public int ResolutionWidth { get; set; }
    /// <summary>
    /// Stored in pixels for the asset itself, not for any rendition.
    /// </summary>
    public int ResolutionHeight { get; set; }

    /// <summary>
    /// The editor's pick, or <see langword="null"/> when not reviewed yet.
    /// </summary>
    public EditorPick? EditorPick { get; set; }

    /// <summary>
    /// Where the asset currently stands in its retention lifecycle.
    /// </summary>
    public AssetRetention Retention { get; set; }

    /// <summary>
    /// When the asset was moved to the trash, if known.
    /// </summary>
    public DateTime? TrashedAt { get; set; }

    /// <summary>
    /// Both are set for an edited file; its hash is preferred over the look hash for display.
    /// </summary>
    public string? EditedContentHash { get; set; }
    public string? EditedRelativePath { get; set; }

    /// <summary>
    /// The hash of the rendition carrying the adopted look, where one exists.
    /// </summary>
    public string? LookContentHash { get; set; }

    /// <summary>
    /// Whether the current bytes live on this host's disk or in the archive.
    /// </summary>
    public StorageLocation StorageLocation { get; set; }

    /// <summary>
    /// The archive target holding the bytes, where set.
    /// </summary>
    public Guid? ArchiveTargetId { get; set; }

    /// <summary>
    /// Capture metadata read at ingest; each field stays null where the file carries none.
    /// </summary>
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? LensModel { get; set; }
    public double? FocalLengthMm { get; set; }
    public double? Aperture { get; set; }
    public int? Iso { get; set; }
    public double? ExposureTimeSeconds { get; set; }
    public DateTime? DateTaken { get; set; }
    public bool? FlashFired { get; set; }
    public string? WhiteBalance { get; set; }
    public string? ColorSpace { get; set; }
    public double? GpsLatitude { get; set; }
    public double? GpsLongitude { get; set; }

    /// <summary>
    /// The star rating, where one was read or set.
    /// </summary>
    public int? Rating { get; set; }
    /// <summary>
    /// May hold any stored spelling; ColorLabels.Canonical maps it to one of the five standard
    /// names.
    /// </summary>
    public string? ColorLabel { get; set; }

    /// <summary>
    /// Absent until the asset's quality has been scored.
    /// </summary>
    public double? SharpnessScore { get; set; }

    /// <summary>
    /// Used to group near-duplicates.
    /// </summary>
    public string? PerceptualHash { get; set; }
    /// <summary>
    /// Null when the asset belongs to no duplicate cluster; IsSuggestedBestInCluster only matters
    /// when set.
    /// </summary>
    public Guid? DuplicateClusterId { get; set; }
    public DuplicateCluster? DuplicateCluster { get; set; }

    /// <summary>
    /// Whether this asset is the suggested pick of its duplicate cluster.
    /// </summary>
    public bool IsSuggestedBestInCluster { get; set; }

    /// <summary>
    /// Detections, tags and analysis records hang off the asset and start empty.
    /// </summary>
    public ICollection<AssetDetection> Detections { get; set; } = new List<AssetDetection>();
    public ICollection<AssetTag> AssetTags { get; set; } = new List<AssetTag>();
    public ICollection<AssetAnalysis> Analyses { get; set; } = new List<AssetAnalysis>();

    /// <summary>
    /// Vector embedding; stale against <see cref="EmbeddingModel"/> means re-embed.
    /// </summary>
    public byte[]? Embedding { get; set; }
    /// <summary>
    /// Names the model that produced Embedding; both are null before embedding.
    /// </summary>
    public string? EmbeddingModel { get; set; }
}
