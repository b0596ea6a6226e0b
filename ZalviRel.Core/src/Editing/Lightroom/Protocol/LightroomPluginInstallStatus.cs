namespace ZalviRel.Core.Editing.Lightroom.Protocol;

/// <summary>
/// Result of installing the bundled Lightroom plugin on this seat.
/// </summary>
public enum LightroomPluginInstallStatus
{
    /// <summary>The seat now runs the plugin that ships with the software.</summary>
    Installed,

    /// <summary>No bundled plugin beside the software: nothing was installed.</summary>
    SourceMissing,

    /// <summary>
    /// The copy or registration failed, so the seat may still run an older plugin.
    /// </summary>
    Failed
}
