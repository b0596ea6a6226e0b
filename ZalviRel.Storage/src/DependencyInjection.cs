using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.Interfaces.Work;
using ZalviRel.Storage.GoogleDrive;
using ZalviRel.Storage.Remote;
using ZalviRel.Storage.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ZalviRel.Storage;

public static class DependencyInjection
{
	/// <summary>
	/// Registers the storage services (<see cref="S3RemoteStorage"/> as <see cref="IRemoteStorage"/>
	/// and <see cref="IObjectSigner"/>, the transfers, the Google Drive backup, the orphaned-object
	/// sweep and the backup queue) into the given IServiceCollection.
	/// </summary>
	/// <param name="services">The IServiceCollection to which this method registers the services.</param>
	/// <param name="catalogId">The id of the Lightroom catalog handed to the
	/// orphaned-object sweep (<see cref="IOrphanedObjectSweep"/>).</param>
	/// <returns>The original <see cref="IServiceCollection"/>.</returns>
	/// <exception cref="ArgumentNullException">
	/// Thrown when <paramref name="services"/> is <c>null</c>.
	/// </exception>
	public static IServiceCollection AddStorage(this IServiceCollection services, Guid? catalogId = null)
	{
		ArgumentNullException.ThrowIfNull(services);

		// One scoped S3RemoteStorage backs both interfaces below, so IRemoteStorage and
		// IObjectSigner resolve to the same instance within a scope.
		services.AddScoped<S3RemoteStorage>();

		// Forwarding through a factory keeps that sharing. Registering each interface directly
		// against S3RemoteStorage would build a separate instance per interface.
		services.AddScoped<IRemoteStorage>(provider => provider.GetRequiredService<S3RemoteStorage>());
		services.AddScoped<IObjectSigner>(provider => provider.GetRequiredService<S3RemoteStorage>());

		// ICurrentActor is optional here: GetService yields null when it isn't registered, where
		// GetRequiredService would throw.
		services.AddScoped<IShootingTransferService>(provider => new ShootingTransferService(
		    provider.GetRequiredService<IRemoteStorage>(),
		    provider.GetRequiredService<IShootingRepository>(),
		    provider.GetRequiredService<IAssetRepository>(),
		    provider.GetRequiredService<IAssetHashRepository>(),
		    provider.GetRequiredService<IAssetBinRepository>(),
		    provider.GetRequiredService<IAssetLocationRepository>(),
		    provider.GetRequiredService<IAssetMarkRepository>(),
		    provider.GetRequiredService<IClientRepository>(),
		    provider.GetRequiredService<IProjectRepository>(),
		    provider.GetRequiredService<ISettingsRepository>(),
		    provider.GetRequiredService<IContentHasher>(),
		    provider.GetRequiredService<IArchiveDriveScanner>(),
		    provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ShootingTransferService>>(),
		    provider.GetService<ICurrentActor>()));

		services.AddScoped<ILightroomCatalogTransfer>(provider => new LightroomCatalogTransfer(
		    provider.GetRequiredService<IRemoteStorage>(),
		    provider.GetRequiredService<IShootingRepository>(),
		    provider.GetRequiredService<IContentHasher>(),
		    provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LightroomCatalogTransfer>>()));

		services.AddScoped<IResolveProjectTransfer>(provider => new ResolveProjectTransfer(
            provider.GetRequiredService<IRemoteStorage>(),
            provider.GetRequiredService<IShootingRepository>(),
            provider.GetRequiredService<IContentHasher>(),
			provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ResolveProjectTransfer>>()));

		// One shared HttpClient for every Google call — see GoogleDriveHttpClient.
		services.AddSingleton<GoogleDriveHttpClient>();
		// Google's own addresses, unless the program registered others before this.
		services.TryAddSingleton(new GoogleDriveEndpoints());

		services.AddScoped<IGoogleAccessTokens, LocalGoogleAccessTokens>();
		services.AddScoped<IGoogleDriveStorage, GoogleDriveStorage>();
		// IBackgroundActivity is optional in the same way and may reach the constructor as null.
		services.AddScoped<IGoogleDriveBackupService>(provider => new GoogleDriveBackupService(
		    provider.GetRequiredService<IGoogleDriveStorage>(),
		    provider.GetRequiredService<IShootingRepository>(),
		    provider.GetRequiredService<IAssetRepository>(),
		    provider.GetRequiredService<IAssetLocationRepository>(),
		    provider.GetRequiredService<ISettingsRepository>(),
			provider.GetRequiredService<IContentHasher>(),
		    provider.GetRequiredService<IArchiveDriveScanner>(),
		    provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<GoogleDriveBackupService>>(),
		    provider.GetService<IBackgroundActivity>()));

		// The catalog id reaches it once, here, not per call.
		services.AddScoped<IOrphanedObjectSweep>(provider => new OrphanedObjectSweep(
		    provider.GetRequiredService<IRemoteStorage>(),
		    provider.GetRequiredService<IAssetHashRepository>(),
		    provider.GetRequiredService<IShootingRepository>(),
		    provider.GetRequiredService<IUploadRepository>(),
		    provider.GetRequiredService<IMaterialRepository>(),
		    provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OrphanedObjectSweep>>(),
		    catalogId));

		// Singleton: the queue is one process-wide queue (see BackupQueue).
		services.AddSingleton<IBackupQueue, BackupQueue>();

		// Singleton for the same reason as the queue.
		services.AddSingleton<IUploadAdoption, UploadAdoptionQueue>();

		return services;
	}

	/// <summary>
	/// Resolves the process-wide <see cref="IBackupQueue"/>.
	/// Called once at application start.
	/// </summary>
	/// <param name="services">The application's root service provider.</param>
	/// <returns>The same <paramref name="services"/>.</returns>
	public static IServiceProvider StartBackupQueue(this IServiceProvider services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Resolving the singleton builds it now rather than on first use. Later resolves,
		// including a second call here, return that same instance, so no second queue is ever
		// created.
		services.GetRequiredService<IBackupQueue>();

		return services;
	}

}
