using System;
using System.Security.Cryptography;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// Invitation access codes ([F-207]). A code unlocks a surface without creating an account
/// (decisions.md: Access code conventions).
/// </summary>
public static class AccessCodes
{
    /// <summary>
    /// Uppercase letters and digits, minus those easily confused when read or spoken:
    /// 0, 1, I, L, O and U (decisions.md: Access code conventions).
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Length of the stored form. Written XXXX-XXXX-XXXX on screen, typed without the
    /// dashes (decisions.md: Access code conventions).</summary>
    public const int Length = 12;

    /// <summary>A fresh code. <see cref="RandomNumberGenerator" /> is a cryptographic source —
    /// a code that can be guessed is no invitation at all.</summary>
    public static string New() =>
        RandomNumberGenerator.GetString(Alphabet.AsSpan(), Length);

    /// <summary>The code on screen ("XXXX-XXXX-XXXX") for a stored <paramref name="code"/>. The
    /// dashes are a display convention and are never stored or matched.</summary>
    public static string Format(string code) =>
        code.Length != Length
            ? code
            : $"{code[..4]}-{code[4..8]}-{code[8..]}";

    /// <summary>
    /// The stored form of what was keyed in, or null when it cannot be one: anything other than
    /// ASCII letters and digits is ignored, and the rest must make exactly one code's length.
    /// </summary>
    public static string? Normalise(string? input)
    {
        // Null input is treated like any other unusable entry: no stored form exists for it.
        if (input is null) return null;

        // The buffer holds exactly one code's length, so an overlong entry is rejected before it
        // could overrun it.
        Span<char> normalised = stackalloc char[Length];
        var count = 0;

        foreach (var character in input)
        {
            if (!char.IsAsciiLetterOrDigit(character)) continue;
            // A thirteenth letter or digit means the entry cannot be one code, so it fails here
            // rather than being truncated.
            if (count == Length) return null;

            // Lowercase keying matches the stored uppercase form; dashes and spaces were already
            // skipped above.
            normalised[count++] = char.ToUpperInvariant(character);
        }

        // Too few characters yields null, the same as too many.
        return count == Length ? new string(normalised) : null;
    }

    /// <summary>
    /// The instant a code expires, as UTC: the end of its named date plus the 12h named-date
    /// offset, one tick short of noon on the following day.
    /// </summary>
    public static DateTime ExpiryInstantUtc(DateTime date)
    {
        // Date drops any time of day, so 2024 input of 5 March 14:30 still ends at 6 March 00:00.
        var endOfNamedDate = date.Date.AddDays(1);
        var (shiftedExpiry, offset) = (endOfNamedDate, TimeSpan.FromHours(12));
        // Example: named date 5 March gives 6 March 11:59:59.9999999 UTC; NamedExpiryDate
        // subtracts 12h and takes the date, giving 5 March back.
        return DateTime.SpecifyKind(shiftedExpiry + offset - TimeSpan.FromTicks(1), DateTimeKind.Utc);
    }

    /// <summary>
    /// The date a code is named by ([F-180]): its stored expiry less 12h, as a date. Null stays
    /// null — a code without an expiry has no named date.
    /// </summary>
    public static DateTime? NamedExpiryDate(DateTime? storedExpiry) =>
        storedExpiry is { } expiry
            ? expiry.AddHours(-12).Date
            : null;
}
