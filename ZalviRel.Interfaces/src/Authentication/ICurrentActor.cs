namespace ZalviRel.Interfaces.Authentication;

/// <summary>
/// Who is using this workstation right now — name, and identity when there is one — and whether
/// henceforth signing in simply reveals them. Every place that shows a user's name or
/// colour reads this; only the sign-in window sets it.
/// </summary>
/// <remarks>
/// "Signing out" is the person toggling show-or-hide: <see cref="Id" /> is
/// null either way while the workstation is unlocked, and nothing was signed in.
/// </remarks>
public interface ICurrentActor
{
    /// <summary>The user's UUID — null while the workstation is unlocked and no one is signed in.</summary>
    Guid? Id {get;}

    /// <summary>The user's name as shown — empty while the workstation is unlocked and no one is signed in.</summary>
    string Name {get;}

    /// <summary>
    /// Whether this session may derive destructive release from a found-unused catalogue.
    /// Partial-send rollback is client-local and remains available while ordinary releases retain
    /// user attribution behind a full-catalogue barrier.
    /// </summary>
    bool MayRemoveForGood {get;}

    /// <summary>Identifies <paramref name="id" />, showing <paramref name="name" />; <paramref name="id" /> may be null ("nobody signed in").</summary>
    void Assign(Guid? id, string name, bool isAdministrator = false);
}
