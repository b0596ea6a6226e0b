using System.Text.Json;
using ZalviRel.Core.Ingest.Files;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace ZalviRel.Editors.Materials;

/**
 * Installs the edits' title fonts so the bundled template can name them - it references a font by its family name, exactly
 * what a user picks, so an installed font needs no remapping. Built-in fonts are already there. Per user, per OS: Linux
 * draws 2D titles with the stock library only.
 */
public sealed partial class UserFonts
{
    private const string WindowsFontsKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Fonts";

    private readonly ILogger _logger;
    private readonly string? _fontsFolder;
    private readonly string? _notePath;

    /** A null fontsFolder turns the install into a no-op. */
    public UserFonts( string? fontsFolder, string notePath, ILogger? logger = null )
    {
        _fontsFolder = fontsFolder;
        _notePath = notePath;
        _logger = logger ?? NullLogger.Instance;
    }

    /** Per user font folder of the OS, or null where there is none. */
    public static string? DefaultFolder()
    {
        if ( OperatingSystem.IsMacOS() )
        {
            return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), "Library", "Fonts" );
        }

        return OperatingSystem.IsWindows() ? Path.Combine(
            Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Microsoft", "Windows", "Fonts" ) :
            null;
    }

    /**
     * Installs the named fonts copied from fontPaths and removes those no longer needed, so an uninstalled plugin leaves
     * the user nothing to clean up. Only what the app itself put there is ever removed, and only what this app installed
     * (the note). Returns the paths just installed; everything is re-checked each pass until it holds.
     */
    public IReadOnlyList<string> Sync( IReadOnlyList<string> fontPaths )
    {
        if ( _fontsFolder == null )
        {
            return [];
        }

        HashSet<string> installed = ReadNote();
        // Duplicate file names from different folders collapse to one entry, the first path
        // winning; matching ignores case, like the note.
        Dictionary<string, string> wanted = fontPaths.GroupBy( Path.GetFileName, StringComparer.OrdinalIgnoreCase )
            .ToDictionary( group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase );

        List<string> added = [];
        foreach ( (string name, string source) in wanted )
        {
            string target = Path.Combine( _fontsFolder, name );
            // A file already at the target is left alone and not added to the note, so a font the
            // user installed before is never claimed and later deleted.
            if ( !File.Exists( target ) )
            {
                try
                {
                    Directory.CreateDirectory( _fontsFolder );
                    File.Copy( source, target );
                    // Copy comes before Register so the registry never points at a missing file; a
                    // failure here leaves the file copied but unnoted, and the next pass then
                    // skips it as already present.
                    Register( name, target );
                    // The note records a font only after both copy and registration succeeded.
                    installed.Add( name );
                    added.Add( target );
                }
                catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
                {
                    LogNotInstalled( _logger, name, exception );
                }
            }
        }

        // ToList snapshots the candidates because the loop removes from installed while walking
        // it.
        foreach ( string name in installed.Where( name => !wanted.ContainsKey( name ) ).ToList() )
        {
            try
            {
                // File.Delete does not throw for a missing file, so a font the user already
                // removed still gets unregistered and dropped from the note.
                File.Delete( Path.Combine( _fontsFolder, name ) );
                Unregister( name );
                // A font whose delete failed stays in the note, so it is tried again on the next
                // pass.
                installed.Remove( name );
            }
            catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
            {
                LogNotRemoved( _logger, name, exception );
            }
        }

        // The note is rewritten every pass, even when nothing changed, sorted so its content only
        // depends on the set.
        WriteNote( installed );
        return added;
    }

    private HashSet<string> ReadNote()
    {
        // No note yet means nothing was ever installed by the app, so nothing is eligible for
        // removal.
        if ( _notePath == null || !File.Exists( _notePath ) )
        {
            return new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        }

        return new HashSet<string>(
            JsonSerializer.Deserialize<List<string>>( File.ReadAllText( _notePath ) ) ?? [], StringComparer.OrdinalIgnoreCase );
    }

    private void WriteNote( HashSet<string> installed )
    {
        Directory.CreateDirectory( Path.GetDirectoryName( _notePath )! );
        File.WriteAllText( _notePath!, JsonSerializer.Serialize( installed.Order( StringComparer.OrdinalIgnoreCase ).ToList() ) );
    }

    /* A per user font is handed over by its path under a registry name - what Windows' own font manager does. Other OSes pick
       up installed fonts from their own store. */
    private static void Register( string name, string target )
    {
        if ( OperatingSystem.IsWindows() )
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey( WindowsFontsKey );
            // Value name plus path; for example "Title.otf" becomes "Title (OpenType)" and
            // anything else is labelled TrueType.
            key.SetValue( ValueName( name ), target );
        }
    }

    private static void Unregister( string name )
    {
        if ( OperatingSystem.IsWindows() )
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey( WindowsFontsKey, true );
            // false keeps DeleteValue from throwing when the value is already gone; a missing key
            // yields null and is skipped.
            key?.DeleteValue( ValueName( name ), false );
        }
    }

    private static string ValueName( string name ) =>
        Path.GetFileNameWithoutExtension( name ) + " (" +
        ( string.Equals( Path.GetExtension( name ), ".otf", StringComparison.OrdinalIgnoreCase ) ? "OpenType" : "TrueType" ) +
        ")";

    [LoggerMessage( Level = LogLevel.Warning, Message = "Font '{Name}' could not be installed; tried again on the next pass." )]
    private static partial void LogNotInstalled( ILogger logger, string name, Exception exception );

    [LoggerMessage( Level = LogLevel.Warning, Message = "Font '{Name}' could not be removed; tried again on the next pass." )]
    private static partial void LogNotRemoved( ILogger logger, string name, Exception exception );
}
