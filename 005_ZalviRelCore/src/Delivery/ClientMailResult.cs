namespace ZalviRel.Core.Delivery;

public enum ClientMailOutcome
{
    Sent,
    NotConfigured,
    Failed,
    InvalidRecipient
}

/// <summary>
/// Recipient may be null, so callers cannot assume an address exists for any outcome.
/// </summary>
public sealed record ClientMailResult(
    ClientMailOutcome Outcome,
    string? Recipient);
