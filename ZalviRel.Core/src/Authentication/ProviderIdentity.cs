using System;
using System.Text;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// What a provider has asserted about a person, named in the studio's own terms and carrying no
/// provider type.
/// </summary>
public sealed record ProviderIdentity(
    Guid ProviderUserId,
    string? Email,
    string? DisplayName,
    string? AccessToken,
    string? RefreshToken,
    DateTimeOffset ExpiresAt)
{
    /// <summary>Prints the identity without its tokens, so they never reach a log.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Overriding PrintMembers keeps the compiler-generated ToString from listing AccessToken
        // and RefreshToken; a new member must be added here to appear at all.
        builder.Append($"ProviderUserId = {ProviderUserId}, Email = {Email}, DisplayName = {DisplayName}, ExpiresAt = {ExpiresAt}");
        return true;
    }
}
