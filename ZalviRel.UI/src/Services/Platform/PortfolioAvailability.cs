namespace ZalviRel.UI.Services.Platform;

/// <summary>
/// Whether this install exposes the Portfolio console at all. <c>false</c> removes the
/// portfolio navigation and its views.
/// </summary>
public sealed class PortfolioAvailability(bool isAvailable)
{
    /// <summary>True when the Portfolio console is present.</summary>
    public bool IsAvailable { get; } = isAvailable;
}
