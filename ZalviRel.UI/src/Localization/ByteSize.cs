/*
 * Formats a byte count in decimal units up to TB, so 1,500,000 is divided by 1000 twice and gives
 * "1.5 MB".
 */
using System.Globalization;

namespace ZalviRel.UI.Localization;
public static class ByteSize
{
    public static string Format(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unit = 0;

        while (size >= 1000D && unit < units.Length - 1)
        {
            size /= 1000D;
            unit++;
        }

        return string.Create(CultureInfo.CurrentCulture, $"{size:0.#} {units[unit]}");
    }
}
