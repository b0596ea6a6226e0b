/*
 * Manages the template catalog that new Lightroom catalogs start from, plus a macOS switch for
 * Lightroom's relaunch prompt. AdoptTemplateAsync picks the newest .lrcat under the template
 * folder, rejects it if it is open, not a readable catalog, or holds photos, then copies it over
 * template.lrcat and records its format and the plugin's Lightroom version in settings.
 * GetTemplateAsync later reads that file and those two settings back, falling back to the file's
 * own format when none is recorded. A settings repository is taken from a fresh service scope on
 * each call.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Editors.Resolve;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom.Catalogs;

/// <summary>
/// Adopts an empty Lightroom catalog as the template new catalogs start from, and on macOS turns off
/// Lightroom's relaunch prompt.
/// </summary>
public sealed partial class LightroomSetup(
    ILightroomBridge bridge,
    IServiceScopeFactory scopes,
    ILogger<LightroomSetup> logger,
    string templateFolder) : ILightroomSetup
{
    private const string TemplateFileName = "template.lrcat";

    /// <summary>
    /// Either name counts; IsLightroomRunning reports true when any matching process is found.
    /// </summary>
    private static readonly string[] LightroomProcessNames = ["Adobe Lightroom Classic", "Lightroom"];

    /// <inheritdoc />
    public string TemplateFolder { get; } = templateFolder;

    private string TemplatePath => Path.Combine(TemplateFolder, TemplateFileName);

    /// <inheritdoc />
    public async Task<LightroomTemplate?> GetTemplateAsync(CancellationToken cancellationToken = default)
    {
        string path = TemplatePath;
        if (!File.Exists(path))
        {
            return null;
        }

        using IServiceScope scope = scopes.CreateScope();
        ISettingsRepository settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        string recordedFormat = await settings.GetValueAsync("LightroomTemplateFormat", cancellationToken);
        // A recorded "12" yields 12; a value that does not parse makes the template file itself be
        // read, and an unreadable format becomes 0.
        int format = int.TryParse(recordedFormat, out int recorded)
            ? recorded
            : LightroomCatalogFile.ReadFormatVersion(path) ?? 0;
        string version = await settings.GetValueAsync("LightroomTemplateLightroomVersion", cancellationToken);

        // Adoption stores an empty string when no plugin is connected, which comes back here as a
        // null version.
        return new LightroomTemplate(path, format, string.IsNullOrEmpty(version) ? null : version);
    }

    /// <inheritdoc />
    public async Task<LightroomTemplateResult> AdoptTemplateAsync(CancellationToken cancellationToken = default)
    {
        // Checks run from cheapest to costliest, so a catalog still open in Lightroom is never
        // opened by SQLite here.
        string? catalog = NewestCatalog();
        if (catalog is null)
        {
            return LightroomTemplateResult.NotFound;
        }
        if (LightroomCatalogFile.IsOpen(catalog))
        {
            return LightroomTemplateResult.StillOpen;
        }

        if (LightroomCatalogFile.ReadFormatVersion(catalog) is not { } format)
        {
            return LightroomTemplateResult.NotACatalog;
        }
        if (HasPhotos(catalog))
        {
            return LightroomTemplateResult.NotEmpty;
        }

        Directory.CreateDirectory(TemplateFolder);
        // Replaces any earlier template; the settings written next describe this copy.
        File.Copy(catalog, TemplatePath, overwrite: true);
        using IServiceScope scope = scopes.CreateScope();
        ISettingsRepository settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // Written in the invariant culture so GetTemplateAsync can parse it back.
        await settings.SetValueAsync("LightroomTemplateFormat",
            format.ToString(CultureInfo.InvariantCulture), cancellationToken);
        await settings.SetValueAsync("LightroomTemplateLightroomVersion",
            bridge.Plugin?.LightroomVersion ?? string.Empty, cancellationToken);

        return LightroomTemplateResult.Adopted;
    }

    /// <inheritdoc />
    public bool IsLightroomRunning() => DaVinciResolveBridge.AnyProcessRunning(LightroomProcessNames);

    /// <inheritdoc />
    public LightroomPromptResult DisableRelaunchPrompt()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return LightroomPromptResult.NotSupported;
        }
        if (IsLightroomRunning())
        {
            return LightroomPromptResult.LightroomRunning;
        }

        try
        {
            // True means the preference was changed now, false that it was already off.
            return LightroomPreferences.DisableRelaunchPrompt()
                ? LightroomPromptResult.Disabled
                : LightroomPromptResult.AlreadyDisabled;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            LogPromptFailed(logger, exception);
            return LightroomPromptResult.Failed;
        }
    }

    /// <summary>
    /// The most recently written catalog in the template folder, other than the template itself and
    /// those in the throwaway folder.
    /// </summary>
    private string? NewestCatalog()
    {
        if (!Directory.Exists(TemplateFolder))
        {
            return null;
        }

        // Catalogs under the throwaway folder are working copies rather than candidates, so they
        // are skipped.
        string throwaway = Looks.LightroomLooks.ThrowawayFolder(TemplateFolder);
        // Searches all subfolders; the template is skipped by file name in any folder and in any
        // letter case, and the most recently written remaining file wins.
        return Directory.EnumerateFiles(TemplateFolder, "*.lrcat", SearchOption.AllDirectories)
            .Where(path => !string.Equals(Path.GetFileName(path), TemplateFileName,
                StringComparison.OrdinalIgnoreCase))
            .Where(path => !SourcePaths.IsUnder(path, throwaway))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    private static bool HasPhotos(string catalogPath)
    {
        // Read-only mode keeps the check from changing the candidate before it is copied.
        using var connection = new SqliteConnection($"Data Source={catalogPath};Pooling=false;Mode=ReadOnly");
        // Opening sits outside the try, so a file SQLite cannot open throws rather than counting
        // as empty.
        connection.Open();
        using SqliteCommand count = connection.CreateCommand();
        count.CommandText = "SELECT count(*) FROM Adobe_images";
        try
        {
            return Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not disable Lightroom's relaunch prompt.")]
    private static partial void LogPromptFailed(ILogger logger, Exception exception);
}
