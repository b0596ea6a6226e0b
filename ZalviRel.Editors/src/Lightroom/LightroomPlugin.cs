using ZalviRel.Core.Editing.Lightroom.Protocol;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// Finds and installs Lightroom's side of the conversation with the studio.
///
/// The plugin ships in the studio's own folder and is copied into the folder Lightroom reads its
/// plugins from.
/// </summary>
public static class LightroomPlugin
{
  /// <summary>The name of the plugin's folder.</summary>
  public const string FolderName = "zalvirel.lrplugin";

  /// <summary>Where the plugin ships, beside the studio's own files.</summary>
  public static string BundledDirectory => Path.Combine(AppContext.BaseDirectory, "LightroomPlugin", FolderName);

  /// <summary>The folder Lightroom reads its plugins from.</summary>
  public static string ModulesDirectory()
  {
    if (OperatingSystem.IsWindows())
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "Lightroom", "Modules");
    }

    return Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
      "Library", "Application Support", "Adobe", "Lightroom", "Modules");
  }

  /// <summary>Where Lightroom is, or null when it is not here.</summary>
  public static string? ApplicationPath()
  {
    var path = OperatingSystem.IsWindows()
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adobe", "Adobe Lightroom Classic", "Lightroom.exe")
      : "/Applications/Adobe Lightroom Classic/Adobe Lightroom Classic.app";
    return File.Exists(path) || Directory.Exists(path) ? path : null;
  }

  /// <summary>
  /// Copies the plugin into Lightroom's folder of plugins, replacing a plugin called the same.
  /// The copy goes aside first and is switched in by a rename, so that a Lightroom that is
  /// starting up, scanning its plugins, reads either the old plugin or the new one and never a
  /// plugin in the middle of being written.
  /// </summary>
  public static LightroomPluginInstallStatus Install(string sourceDirectory, string modulesDirectory)
  {
    // Info.lua marks a plugin folder; without it nothing is written and the modules folder is left
    // as it was.
    if (!File.Exists(Path.Combine(sourceDirectory, "Info.lua")))
    {
      return LightroomPluginInstallStatus.SourceMissing;
    }

    var target = Path.Combine(modulesDirectory, FolderName);
    // The staging folder sits beside the target, in the same modules folder, so the move below is
    // a rename.
    var staging = target + ".installing";
    try
    {
      // A staging folder left by an install that failed is cleared first, so no stale files get
      // mixed into the new copy.
      if (Directory.Exists(staging))
      {
        Directory.Delete(staging, recursive: true);
      }

      CopyDirectory(sourceDirectory, staging);

      // Directory.Move will not replace a folder that exists, so the old plugin is deleted just
      // before the move. Between the delete and the move there is no plugin at all.
      if (Directory.Exists(target))
      {
        Directory.Delete(target, recursive: true);
      }

      Directory.Move(staging, target);
      return LightroomPluginInstallStatus.Installed;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return LightroomPluginInstallStatus.Failed;
    }
  }

  private static void CopyDirectory(string source, string target)
  {
    Directory.CreateDirectory(target);
    foreach (var file in Directory.EnumerateFiles(source))
    {
      // Files are overwritten, so copying again over the same target works.
      File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
    }

    foreach (var directory in Directory.EnumerateDirectories(source))
    {
      CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
  }
}
