namespace ZalviRel.Interfaces.Editing;

/// <summary>Confirms the shooting's media is open in DaVinci Resolve.</summary>
public interface IResolveProjects
{
    /// <summary>
    /// Opens the Studio's Project Manager and confirms the shooting's loaded project is there,
    /// opening it only when it is not already open so nothing the person is working in is cut
    /// out from under them. Opens nothing and restructures nothing: Resolve never
    /// receives a project folder from this application.
    /// </summary>
    Task EnsureInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default);
}
