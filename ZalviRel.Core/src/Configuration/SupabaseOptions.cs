using System.ComponentModel.DataAnnotations;
using ZalviRel.Core.Diagnostics;

namespace ZalviRel.Core.Configuration;

/// <summary>
///     Where the server trusts who someone is.
/// </summary>
/// <remarks>
///     Optional as a whole. With <see cref="Url"/> and <see cref="PublishableKey"/> both empty the server runs
///     with no accounts at all. With only one of them set, <see cref="Validate"/> refuses the section:
///     half-configured account mode is not a mode anything works in.
/// </remarks>
public sealed class SupabaseOptions
{
    /// <summary>
    /// Also the prefix in every validation message, so the names an operator reads match the
    /// configuration keys to set.
    /// </summary>
    public const string SectionName = "Supabase";

    /// <summary>True when a usable address and a key are both present. Decides account mode for the whole deployment.</summary>
    public bool IsConfigured => BaseUri is not null && !string.IsNullOrWhiteSpace(PublishableKey);

    /// <summary>
    ///     The address of the project this deployment's accounts belong to.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    ///     The project's <b>publishable</b> key. Not a secret: it grants nothing on its own and only lets a request
    ///     name a project.
    /// </summary>
    public string PublishableKey { get; set; } = string.Empty;

    /// <inheritdoc cref="ServerConnectionDefaults.TryParseHttpUrl"/>
    public Uri? BaseUri => ServerConnectionDefaults.TryParseHttpUrl(Url);

    /// <summary>
    ///     Confirms the settings are usable at startup. Rejects a half-filled section rather than silently
    ///     ignoring it: an operator who typed the URL and forgot the key must learn that accounts were not in
    ///     effect, not discover it when sign-in fails for reasons nobody can see.
    /// </summary>
    public SupabaseOptions Validate()
    {
        // Whitespace-only counts as absent, so a blank URL and a blank key together still mean "no
        // accounts" rather than a half-filled section.
        var hasUrl = !string.IsNullOrWhiteSpace(Url);
        var hasKey = !string.IsNullOrWhiteSpace(PublishableKey);

        if (!hasUrl && !hasKey)
        {
            return this; // no accounts — nothing to check
        }

        // Exactly one of the two is present here; both-absent already returned above.
        if (!hasUrl || !hasKey)
        {
            throw new InvalidOperationException(
                $"The '{SectionName}' configuration section is incomplete: both '{SectionName}:Url' and " +
                $"'{SectionName}:PublishableKey' are required to enable accounts. Omit both to run without them.");
        }

        // A URL can be present yet unparseable; checking this after completeness lets the operator
        // see the more specific reason.
        if (BaseUri is null)
        {
            throw new InvalidOperationException(
                $"'{SectionName}:{nameof(Url)}' is not a usable http(s) address: '{Url}'.");
        }

        return this;
    }
}
