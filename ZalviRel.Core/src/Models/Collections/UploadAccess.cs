using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// A client's credential for uploading.
/// </summary>
public class UploadAccess : BaseType
{
    public Guid ClientId { get; set; }
    public Client Client { get; set; } = null!;

    /// <summary>
    /// Null means no upload code; expiry applies only when a code is set.
    /// </summary>
    public string? AccessCode { get; set; }
    public DateTime? AccessCodeExpiresAt { get; set; }
}
