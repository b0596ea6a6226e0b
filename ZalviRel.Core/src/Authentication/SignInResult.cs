namespace ZalviRel.Core.Authentication;

/// <summary>
/// The outcome of a sign-in attempt: either a failure reason, or the identity the provider
/// asserted.
/// </summary>
public sealed record SignInResult(SignInFailure Failure, ProviderIdentity? Identity)
{
    /// <summary>
    /// Both parts are checked, so a record built directly with None and no identity still reads as
    /// failed.
    /// </summary>
    public bool Succeeded => Failure == SignInFailure.None && Identity is not null;

    public static SignInResult Success(ProviderIdentity identity) =>
        new(SignInFailure.None, identity);

    public static SignInResult Failed(SignInFailure failure) =>
        new(failure, null);
}
