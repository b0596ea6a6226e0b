using ZalviRel.Core.Configuration;

namespace ZalviRel.Identity.Consent;

/// <summary>
/// The consent side of the sign-in service, bound to the same options as the identity provider;
/// AddIdentityProvider registers it beside the provider. The desktop shows no consent screen, so
/// nothing reads an <see cref="AuthorizationPrompt"/> through it yet.
/// </summary>
public sealed class OAuthConsentClient(SupabaseOptions options)
{
   public SupabaseOptions Options { get; } = options;
}
