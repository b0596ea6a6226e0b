/*
 * Controls shooting state changes. A fixed table lists the permitted targets for each state, and
 * the query methods read it. MoveTo checks the table before writing the new state and throws an
 * exception that carries both states when the step is not listed.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Lifecycle;

public sealed class InvalidShootingStateTransitionException : InvalidOperationException
{
    public InvalidShootingStateTransitionException(ShootingState from, ShootingState to)
        : base($"A shooting cannot move from '{from}' to '{to}'.") =>
        (From, To) = (from, to);

    public ShootingState From { get; }

    public ShootingState To { get; }
}

/// <summary>
/// The permitted shooting state transitions: normal forward flow
/// Ingested → Editing → Done → Archived, Done → Editing, and Archived → Done (un-archive).
/// </summary>
public static class ShootingLifecycle
{
    /// <summary>
    /// A state absent from this table gets an empty target list, so every move out of it is
    /// refused.
    /// </summary>
    private static readonly IReadOnlyDictionary<ShootingState, IReadOnlyList<ShootingState>> Allowed =
        new Dictionary<ShootingState, IReadOnlyList<ShootingState>>
        {
            [ShootingState.Ingested] = [ShootingState.Editing],
            [ShootingState.Editing] = [ShootingState.Done],
            [ShootingState.Done] = [ShootingState.Editing, ShootingState.Archived],
            [ShootingState.Archived] = [ShootingState.Done],
        };

    public static IReadOnlyList<ShootingState> AllowedTargets(ShootingState from) =>
        Allowed.TryGetValue(from, out var targets) ? targets : [];

    public static bool CanTransition(ShootingState from, ShootingState to) =>
        AllowedTargets(from).Contains(to);

    /// <summary>
    /// Throws instead of returning false, so a refused move cannot be ignored; Ingested to Done
    /// throws because Ingested lists only Editing.
    /// </summary>
    public static void EnsureCanTransition(ShootingState from, ShootingState to)
    {
        if (!CanTransition(from, to))
        {
            throw new InvalidShootingStateTransitionException(from, to);
        }
    }

    /// <summary>Validate and apply a state change on the model.</summary>
    public static void MoveTo(Shooting shooting, ShootingState target)
    {
        ArgumentNullException.ThrowIfNull(shooting);
        // The check runs before the assignment, so a refused move leaves the shooting's state
        // unchanged.
        EnsureCanTransition(shooting.State, target);
        shooting.State = target;
    }
}
