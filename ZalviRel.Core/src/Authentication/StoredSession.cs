using System;
using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// The offline contract. Verification requires a live Supabase exchange; once verified, a
/// signed-in operator keeps working on air-gapped machines or staging laptops that cannot
/// reach the backend, for up to <see cref="OfflineGrace"/>.
/// </summary>
public sealed record StoredSession(
    Guid UserId,
    Guid ProviderUserId,
    string Email,
    string DisplayName,
    UserRole Role,
    DateTimeOffset VerifiedAt,
    string AccessToken = "",
    string RefreshToken = "",
    DateTimeOffset AccessTokenExpiresAt = default)
{
    /// <summary>How long the backend may be unreachable before re-sign-in is forced. 30 days.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    /// <summary>
    /// Refresh ahead of expiry, not at it — one minute of margin covers slow links and clock
    /// skew, or every API call has to decide mid-request whether to retry once.
    /// </summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Valid only inside the window after verification: zero through thirty days, ends included. A
    /// negative age, from a clock set back or a future VerifiedAt, counts as invalid, so a skewed
    /// clock cannot stretch the grace.
    /// </summary>
    public bool IsValidAt(DateTimeOffset now)
    {
        // Wall-clock difference; both sides carry offsets, so a session verified in another time
        // zone still measures true elapsed time.
        var age = now - this.VerifiedAt;
        return age >= TimeSpan.Zero && age <= StoredSession.OfflineGrace;
    }

    /// <summary>
    /// The cached access token is missing or within the refresh margin of expiry — the signal to
    /// swap the refresh token before the backend starts answering 401. A host whose cache carries
    /// none of this (an old profile) always needs one; there is nothing to present.
    /// </summary>
    public bool NeedsRefreshAt(DateTimeOffset now)
        => string.IsNullOrEmpty(this.AccessToken) || now >= this.AccessTokenExpiresAt - RefreshMargin;
}
