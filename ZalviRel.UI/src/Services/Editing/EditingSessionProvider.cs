using ZalviRel.Interfaces.Authentication;
using Microsoft.Extensions.Configuration;

namespace ZalviRel.UI.Services.Editing;

/// <summary>Identifies this machine as an editing session – for the catalog locks and the lock by name.</summary>
public sealed class EditingSessionProvider
{
    private readonly ICurrentActor? _actor;
    private readonly string _stationName;
    /// <summary>
    /// Created once per provider instance, so every call without a sign-in reports the same session
    /// ID for this connection.
    /// </summary>
    private readonly Guid _connectionId = Guid.NewGuid();

    public EditingSessionProvider(IConfiguration configuration, ICurrentActor? actor = null)
    {
        _actor = actor;
        var configured = configuration["App:StationName"];
        // Blank or whitespace-only configuration falls back to the machine name; a set value is
        // trimmed.
        _stationName = string.IsNullOrWhiteSpace(configured) ? Environment.MachineName : configured.Trim();
    }

    // With a sign-in, the user ID itself is the session. Without one, an ID for this connection.
    public Guid SessionId => _actor?.Id ?? _connectionId;

    /// <summary>
    /// A name is shown only for an actor with an ID, matching when SessionId uses that ID.
    /// </summary>
    public string DisplayName => _actor is { Id: not null } actor && !string.IsNullOrWhiteSpace(actor.Name) ? actor.Name! : _stationName;
}
