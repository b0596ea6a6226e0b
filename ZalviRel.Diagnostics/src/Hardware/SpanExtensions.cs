/*
 * Checks that a character span is non-empty and consists solely of ASCII digits 0–9.
 */
namespace ZalviRel.Diagnostics.Hardware;

internal static class SpanExtensions
{
    public static bool ContainsOnlyAsciiDigits(this ReadOnlySpan<char> value)
    {
        // An empty span returns false instead of passing the loop vacuously as true.
        if (value.IsEmpty)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }
}
