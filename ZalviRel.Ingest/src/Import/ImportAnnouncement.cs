using ZalviRel.Core.Configuration;
using ZalviRel.Interfaces.Repositories.Hosts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Import;

/// <summary>Tells the catalogue that this machine now holds the media of a shooting an import filed into.</summary>
public static class ImportAnnouncement
{
    public static async Task AnnounceAsync(IServiceProvider services, Guid shootingId, ILogger logger, CancellationToken cancellationToken = default)
    {
        await services.GetRequiredService<IHostInventoryRepository>().SetPresenceAsync(
            HostIdentity.InstallationId, HostIdentity.InstallationName, shootingId, cancellationToken);
        logger.LogDebug("Shooting {ShootingId} announced as held by this machine.", shootingId);
    }
}
