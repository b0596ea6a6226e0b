using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// The decision a sign-in relay returns alongside its minted token. Reported, not invented: the
/// caller branches on it to pick the screen.
/// </summary>
public sealed record UserSignInResolution(LoginOutcome Outcome, User? User);
