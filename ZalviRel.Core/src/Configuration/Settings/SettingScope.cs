namespace ZalviRel.Core.Configuration.Settings;

// Where a Settings value lives: this machine (a path or a token), the
// catalog (an object-storage credential), or the seat's Server (the Portfolio
// credentials a remote host — a web host — needs to publish and sweep itself).
public enum SettingScope
{
    /// <summary>
    /// Stored only on this machine and not shared with other seats.
    /// </summary>
    Machine,
    /// <summary>
    /// Stored in the catalog, so every seat on that catalog reads it.
    /// </summary>
    Catalog,
    /// <summary>
    /// Stored on the seat's Server so a remote host can use it without a desktop seat.
    /// </summary>
    Server
}
