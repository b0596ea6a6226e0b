using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// Resolve's preference files, holding the scripting-access mode as a line like
/// <c>System.Scripting.Mode = 1</c>, where 0 means closed and 1 means local.
/// The mode may appear in two copies in the same directory: config.dat and .config.data.
/// </summary>
internal static partial class ResolvePreferences
{
    /// <summary>
    /// Multiline lets ^ match at the start of any line. Only the digits are captured, so a value
    /// such as 2 counts as enabled further down.
    /// </summary>
    [GeneratedRegex(@"^System\.Scripting\.Mode[ \t]*=[ \t]*(\d+)", RegexOptions.Multiline)]
    private static partial Regex ModeLine();

    /// <summary>Mode line rewritten in place, so the rest of the file stays untouched.</summary>
    private const string LocalModeLine = "System.Scripting.Mode = 1";

    private static readonly string[] FileNames = ["config.dat", ".config.data"];

    /// <summary>Where the preferences live by default, or null on an unknown OS.</summary>
    internal static string? DefaultDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Blackmagic Design", "DaVinci Resolve", "Preferences");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(home, "Library", "Preferences", "Blackmagic Design", "DaVinci Resolve");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return Path.Combine(home, ".local", "share", "DaVinciResolve", "configs");
        }

        return null;
    }

    /// <summary>True for any mode but closed, null when no mode line is readable.</summary>
    internal static bool? IsScriptingEnabled(string directory)
    {
        bool? enabled = null;

        foreach (var path in ExistingFiles(directory))
        {
            // Latin1 maps each byte to exactly one char, so any non-text bytes survive the read
            // and the write back unchanged; only the mode line differs.
            var match = ModeLine().Match(File.ReadAllText(path, Encoding.Latin1));

            if (!match.Success)
            {
                continue;
            }

            if (match.Groups[1].Value is "0")
            {
                // Returning here means a closed copy yields false even when an earlier copy was
                // open.
                return false; // any closed copy wins
            }

            enabled = true;
        }

        return enabled;
    }

    /// <summary>Rewrites each copy that has a mode line, and reports success.</summary>
    internal static bool EnableScripting(string directory)
    {
        // Stays false when neither file exists or neither has a mode line; such files are never
        // written.
        var written = false;

        foreach (var path in ExistingFiles(directory))
        {
            var text = File.ReadAllText(path, Encoding.Latin1);

            if (!ModeLine().IsMatch(text))
            {
                continue;
            }

            // Replace rewrites every matching mode line in the file and normalises its spacing,
            // e.g. "System.Scripting.Mode\t=0" becomes "System.Scripting.Mode = 1".
            File.WriteAllText(path, ModeLine().Replace(text, LocalModeLine), Encoding.Latin1);
            written = true;
        }

        return written;
    }

    private static IEnumerable<string> ExistingFiles(string directory) =>
        FileNames.Select(name => Path.Combine(directory, name)).Where(File.Exists);
}
