/*
 * Carries a client mail's outcome and its recipient, which may be null.
 */
namespace ZalviRel.Core.Delivery;

public sealed record ClientMailResult(
    ClientMailOutcome Outcome,
    string? Recipient);
