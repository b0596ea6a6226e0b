using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Platform;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// The outcome of trying to continue a sign-in as a studio account, named once so the page and
/// the audit entry that records the attempt agree.
/// </summary>
public sealed record AccountSignInResolution(LoginOutcome Outcome, Account? Account);
