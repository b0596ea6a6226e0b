using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// A file a client has uploaded or is uploading.
/// </summary>
public class UploadItem : BaseType
{
    public Guid ClientId { get; set; }
    public Client Client { get; set; } = null!;

    public required string FileName { get; set; }
    /// <summary>
    /// SizeBytes feeds PendingUploadTotals; the hash and media type stay null until known.
    /// </summary>
    public long SizeBytes { get; set; }
    public string? ContentSha256 { get; set; }
    public AssetMediaType? MediaType { get; set; }
    /// <summary>
    /// Null while the upload is still arriving.
    /// </summary>
    public DateTime? ReceivedAt { get; set; }
}
