using ZalviRel.Interfaces.Authentication;
using ZalviRel.Core.Configuration;

namespace ZalviRel.Desktop.Auth;

/// <summary>
/// The active operator on a machine: the workstation's own host identity.
/// </summary>
internal sealed class StationActor : ICurrentActor
{
    /// <summary>This workstation has no operator of its own: it has its data.</summary>
    public Guid? Id => HostIdentity.Id;
    /// <summary>
    /// Both come from the host identity, so every action on this machine is put down to the same
    /// actor.
    /// </summary>
    public string Name => HostIdentity.Name;
    /// <summary>A workstation decides when it has had enough of its own data.</summary>
    public bool MayRemoveForGood => true;

    /// <summary>Does nothing: the workstation's identity cannot be reassigned.</summary>
    public void Assign(Guid? id, string name, bool isAdministrator = false)
    {
    }
}
