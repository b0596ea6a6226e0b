using System;
using System.Linq;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// A return address that cannot be turned into a redirect to somewhere else: sign-in pages are
/// exactly where a post-login address gets followed, and an address the studio did not choose is
/// an open redirect waiting for someone to use it as one.
/// </summary>
public static class ReturnUrl
{
    /// <summary>
    /// The part of <paramref name="url"/> that is safe to return to — a single local path,
    /// beginning with one slash — or null for anything else.
    ///
    /// A scheme, a host, a control character or a backslash all have browsers that read past
    /// them, which is how each of these becomes an exit.
    /// </summary>
    public static string? Sanitise(string? url)
    {
        // Blank input gives null, so the caller falls back to its own default.
        if (string.IsNullOrWhiteSpace(url)) return null;

        // Trimming first means a leading space cannot hide a second slash from the checks below.
        var candidate = url.Trim();

        // Browsers strip tabs and newlines inside URLs, which could otherwise join characters into
        // a network reference.
        if (candidate.Any(char.IsControl)) return null;

        // Exactly one leading slash: `//host` and `/\host` are network references, and both are
        // read as such by browsers.
        if (!candidate.StartsWith('/') || candidate.StartsWith("//", StringComparison.Ordinal) || candidate.StartsWith("/\\", StringComparison.Ordinal)) return null;

        return candidate;
    }
}
