namespace ZalviRel.Core.Platform;

/// <summary>
/// Which tier supports which seat model is the platform's published rule.
/// </summary>
public enum SeatModel
{
    /// <summary>This application, one machine, zero services.</summary>
    Solo,

    /// <summary>The same application, one designated Center catalog.</summary>
    Team
}
