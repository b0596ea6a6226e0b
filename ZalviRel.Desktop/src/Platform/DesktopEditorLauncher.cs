using System;
using System.Diagnostics;

using ZalviRel.Interfaces.Editing;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     Opens a file in the application its matching editor declares.
/// </summary>
/// <remarks>
///     `UseShellExecute` rather than naming the editor: the editor is whatever the
///     operator has associated, not an assumption Ingest should carry. A failure is
///     reported as no, because "no editor for this kind of file is registered" is the
///     expected state on a machine that has never opened one.
/// </remarks>
public sealed class DesktopEditorLauncher : IEditorLauncher
{
    /// <summary>
    /// Always reports support; failures surface per call from TryOpen instead.
    /// </summary>
    public bool IsSupported => true;

    /// <summary>
    /// Returns false when no process was started, including when the shell handed the file to an
    /// application that was already running.
    /// </summary>
    public bool TryOpen(string filePath)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true, });
            return process is { };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.FileNotFoundException)
        {
            return false;
        }
    }

    public bool TryOpenWith(string applicationPath, string filePath)
    {
        try
        {
            // On macOS the application is handed to `open` rather than named directly:
            // its path is to a <name>.app bundle, and only LaunchServices knows how to
            // run a bundle.
            using Process? process = OperatingSystem.IsWindows()
                ? Process.Start(applicationPath, [filePath])
                : Process.Start("/usr/bin/open", ["-a", applicationPath, filePath]);
            return process is { };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.FileNotFoundException)
        {
            return false;
        }
    }
}
