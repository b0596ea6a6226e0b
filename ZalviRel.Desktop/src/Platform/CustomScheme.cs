using Photino.NET;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     A custom URL scheme the window serves itself — bytes with no HTTP server behind them.
/// </summary>
/// <remarks>
///     Rebinding to a new port cannot reach these: a window navigates to one origin for its whole
///     life, so the address a client was opened with is the only one it will ever have. A scheme is a
///     handler on the running window, keeping the origin stable across however many times the
///     service beneath it is rebound.
/// </remarks>
public sealed record CustomScheme(string Scheme, PhotinoWindow.NetCustomSchemeDelegate Handler);
