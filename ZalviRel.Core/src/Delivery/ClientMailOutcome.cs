using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Delivery;

/// <summary>
/// Result of queuing the client's delivery mail; only Queued writes anything to the outbox.
/// </summary>
public enum ClientMailOutcome
{
    /// <summary>The mail payload was written to the outbox.</summary>
    Queued,

    /// <summary>The project has no gallery to send to.</summary>
    NoGallery,

    /// <summary>No recipient address: on the client or in Settings.</summary>
    NoClientEmail,

    /// <summary>No send endpoint configured (Studio seat): the photos are
    /// published, but the studio mails the client instead.</summary>
    NoMailServer,

    /// <summary>
    /// The project or client could not be found.
    /// </summary>
    NotFound,
    Sent,
    NotConfigured,
    Failed,
    InvalidRecipient,
}
