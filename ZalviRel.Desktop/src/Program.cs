using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Photino.Blazor;
using Velopack;
using ZalviRel.CatalogClient;
using ZalviRel.CatalogClient.Services;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Desktop.Auth;
using ZalviRel.Desktop.Components;
using ZalviRel.Desktop.Media;
using ZalviRel.Desktop.Platform;
using ZalviRel.Desktop.Server;
using ZalviRel.Analysis.Analyzers;
using ZalviRel.Analysis.Models;
using ZalviRel.Analysis.Services;
using ZalviRel.Devices.Drives;
using ZalviRel.Diagnostics;
using ZalviRel.Devices.Watchers;
using ZalviRel.Editors;
using ZalviRel.Editors.Lightroom;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Editors.Lightroom.Looks;
using ZalviRel.Editors.Materials;
using ZalviRel.Identity;
using ZalviRel.Ingest.Backup;
using ZalviRel.Ingest.Folders;
using ZalviRel.Ingest.HostWork;
using ZalviRel.Storage;
using ZalviRel.Ingest.Import;
using ZalviRel.Ingest.Inventory;
using ZalviRel.Ingest.Maintenance;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Media.Maintenance;
using ZalviRel.Media.Metadata;
using ZalviRel.Media.Portfolio;
using ZalviRel.Media.Thumbnails;
using ZalviRel.Media.Videos;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Devices;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Jobs;
using ZalviRel.UI.Services.Platform;
using ZalviRel.UI.Services.Updates;

namespace ZalviRel.Desktop;

/// <summary>The desktop program: composes the parts and opens the window.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
        AddDesktop(builder.Services, BuildConfiguration(args));
        builder.RootComponents.Add<App>("#app");

        var app = builder.Build();
        Attach(app);
        app.MainWindow.SetTitle("ZalviRel").SetSize(1400, 900).Center();
        app.Run();
    }

    /// <summary>appsettings.json beside the program and the environment, then the server address
    /// stored on this machine, which wins over both.</summary>
    public static IConfiguration BuildConfiguration(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();

        using var machine = new MachineSettingsStore();
        var stored = machine.GetAsync("ServerBaseUrl").GetAwaiter().GetResult();
        var overrides = ServerConnection.MachineAddressOverride(stored)
            .Select(entry => new KeyValuePair<string, string?>(entry.Key, entry.Value));
        return new ConfigurationBuilder()
            .AddConfiguration(configuration)
            .AddInMemoryCollection(overrides)
            .Build();
    }

    /// <summary>Every registration of the program, the UI's last.</summary>
    public static IServiceCollection AddDesktop(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        services.AddLogging(logging => logging.AddConsole());
        services.AddLocalization();

        services.AddIdentityProvider(configuration);
        services.AddSingleton<ISessionStore, FileSessionStore>();
        services.AddSingleton<ICurrentActor, StationActor>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ICatalogNotifier, CatalogNotifier>();

        services.AddCatalogClient(configuration);
        // Google's sign-in and Drive addresses, each Google's own unless the configuration names another.
        services.AddSingleton(new GoogleDriveEndpoints(
            configuration["GoogleDrive:AuthorizationEndpoint"] ?? GoogleDriveDefaults.AuthorizationEndpoint,
            configuration["GoogleDrive:TokenEndpoint"] ?? GoogleDriveDefaults.TokenEndpoint,
            configuration["GoogleDrive:ApiBaseUrl"] ?? GoogleDriveDefaults.ApiBaseUrl,
            configuration["GoogleDrive:ResumableUploadUrl"] ?? GoogleDriveDefaults.ResumableUploadUrl));
        services.AddStorage();
        services.AddManagedStorage();

        services.AddDiagnostics();
        services.AddSelfTest();
        services.AddScoped<ServerConnection>();
        services.AddScoped<ISystemInfoProvider, RemoteSystemInfoProvider>();
        services.AddScoped<IServerUpdateService, RemoteServerUpdateService>();
        services.AddScoped<ILicenceProvider, ServerLicenceProvider>();
        services.AddScoped<IStorageUsageProvider, ServerStorageUsageProvider>();
        services.AddSingleton(new PortfolioAvailability(true));
        // Accounts are administered on the server; the desktop invites and changes none.
        services.AddSingleton(new ZalviRel.UI.Services.AccountAdministration(false));
        // The Resolve and Capture One handoffs, the Resolve queues, backup and renders.
        services.AddEditors();

        // The media, device and ingest classes no Add* covers.
        services.AddSingleton<IContentHasher, XxHash128ContentHasher>();
        services.AddScoped<IShootingFolderService, ShootingFolderService>();
        services.AddSingleton<IAssetMoveRunner, AssetMoveRunner>();
        services.AddScoped<IIngestService, IngestService>();
        services.AddSingleton<IIngestRunner, IngestRunner>();
        services.AddScoped<IRootRelocationService, RootRelocationService>();
        services.AddSingleton<IRootRelocationRunner, RootRelocationRunner>();
        services.AddScoped<IArchiveService, ArchiveService>();
        services.AddScoped<IDiskBackupService, DiskBackupService>();
        services.AddSingleton<IDiskBackupRunner, DiskBackupRunner>();
        services.AddScoped<IInventoryDiscoveryService, InventoryDiscoveryService>();
        services.AddScoped<IInventoryImportService, InventoryImportService>();
        services.AddSingleton<IInventoryRunner, InventoryRunner>();
        services.AddHostWork();
        services.AddScoped<ILocalCopyService, LocalCopyService>();
        services.AddScoped<IAssetTrashService, AssetTrashService>();
        services.AddSingleton<IArchiveDriveScanner, ArchiveDriveScanner>();
        services.AddSingleton<IRemovableDeviceWatcher, PollingRemovableDeviceWatcher>();
        services.AddScoped<IThumbnailService, ThumbnailService>();
        services.AddScoped<ICaptureMetadataExtractor, CaptureMetadataExtractor>();
        services.AddScoped<IVideoProbeService, VideoProbeService>();
        services.AddSingleton<IVideoProxyService, VideoProxyService>();
        services.AddScoped<IVideoSplitService, VideoSplitService>();
        services.AddScoped<IResolveProxyEncoder, ResolveProxyEncoder>();
        services.AddSingleton<IPortfolioRenditionService, PortfolioRenditionService>();
        services.AddScoped<ShootingCheckService>();
        services.AddSingleton<IShootingCheckRunner, ShootingCheckRunner>();
        services.AddScoped<IPurgedFileCleanup, PurgedFileCleanup>();
        services.AddSingleton<MediaCacheSweeper>();
        services.AddSingleton<ServerMediaFetcher>();
        services.AddSingleton<IThumbnailUrlProvider, MediaUrls>();
        AddLightroom(services);

        // Analysis: duplicates and sharpness need no models; subjects and detections wait for the
        // server's licence and fetch their models from the manifest the settings name.
        services.AddSingleton<IAssetAnalysisQueue, AssetAnalysisQueue>();
        services.AddScoped<IAssetAnalyzer, SharpnessAnalyzer>();
        services.AddScoped<IAssetAnalyzer, DuplicatesAnalyzer>();
        services.AddScoped<IAssetAnalyzer, SubjectAnalyzer>();
        services.AddScoped<IAssetAnalyzer, ObjectDetectionAnalyzer>();
        services.AddScoped<DuplicateClusterService>();
        services.AddScoped(provider => new AnalysisEntitlement(async cancellationToken =>
            await provider.GetRequiredService<ILicenceProvider>().GetAsync(cancellationToken) is { } licence
            && (licence.ValidUntil is null || licence.ValidUntil > DateTime.UtcNow)));
        services.AddSingleton(new ModelStoreOptions
        {
            ManifestUrl = configuration["Analysis:ModelManifestUrl"] ?? string.Empty,
        });
        services.AddSingleton(provider => new ModelStore(new HttpClient(), provider.GetRequiredService<ModelStoreOptions>(),
            provider.GetRequiredService<ILogger<ModelStore>>()));
        services.AddSingleton<SubjectModel>();
        services.AddSingleton<DetectionModel>();

        var accounts = IdentityOptions(configuration).IsConfigured;
        services.AddScoped(provider => new DesktopAuthenticationStateProvider(
            provider.GetRequiredService<IIdentityProvider>(),
            provider.GetRequiredService<IUserRepository>(),
            provider.GetRequiredService<ISessionStore>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<DesktopAuthenticationStateProvider>>(),
            accounts));
        services.AddScoped<AuthenticationStateProvider>(provider => provider.GetRequiredService<DesktopAuthenticationStateProvider>());
        services.AddScoped<ISignOutService, DesktopSignOutService>();
        if (accounts)
        {
            services.AddSingleton(new SignInView(typeof(LoginView)));
        }

        services.AddSingleton<DesktopFolderPicker>();
        services.AddSingleton<IFolderPicker>(provider => provider.GetRequiredService<DesktopFolderPicker>());
        services.AddSingleton<DesktopFilePicker>();
        services.AddSingleton<IFilePicker>(provider => provider.GetRequiredService<DesktopFilePicker>());
        services.AddSingleton<DesktopSystemNotifier>();
        services.AddSingleton<ISystemNotifier>(provider => provider.GetRequiredService<DesktopSystemNotifier>());
        services.AddSingleton<ISystemNotificationSink, SystemNotifications>();
        services.AddSingleton<DesktopCompanionWindow>();
        services.AddSingleton<ICompanionWindow>(provider => provider.GetRequiredService<DesktopCompanionWindow>());
        services.AddSingleton<IEditorLauncher, DesktopEditorLauncher>();
        services.AddSingleton<IGoogleDriveSignIn, LoopbackGoogleDriveSignIn>();
        services.AddSingleton(provider => new VelopackUpdateService(
            configuration["Updates:FeedUrl"] ?? AppContext.BaseDirectory,
            provider.GetRequiredService<ILogger<VelopackUpdateService>>()));
        services.AddSingleton<IAppUpdateService>(provider => provider.GetRequiredService<VelopackUpdateService>());

        return services.AddZalviRelUi();
    }

    /// <summary>The wiring that needs the window, and the background work the parts start.</summary>
    private static void Attach(PhotinoBlazorApp app)
    {
        var services = app.Services;
        services.GetRequiredService<DesktopFolderPicker>().Window = app.MainWindow;
        services.GetRequiredService<DesktopFilePicker>().Window = app.MainWindow;
        services.GetRequiredService<DesktopSystemNotifier>().Attach(app.MainWindow);
        services.GetRequiredService<DesktopCompanionWindow>().Application = app;

        var updates = services.GetRequiredService<VelopackUpdateService>();
        updates.Window = app.MainWindow;
        updates.Activity = services.GetRequiredService<IBackgroundActivity>();
        updates.Exit = app.MainWindow.Close;

        MediaSchemeHandlers.Register(app, services.GetRequiredService<DesktopCompanionWindow>());
        services.GetRequiredService<IRemovableDeviceWatcher>().Start();
        services.GetRequiredService<MediaCacheSweeper>();
        services.GetRequiredService<CatalogEventReceiver>().Start();
        services.StartBackupQueue();
        services.StartHostWork();
        services.StartEditors();
        services.StartLightroom();
    }

    /// <summary>Lightroom: the plug-in's bridge and its listener, the editing service, the looks,
    /// the catalogs' backup and the exports' intake; and the materials Resolve and Lightroom share.</summary>
    private static void AddLightroom(IServiceCollection services)
    {
        services.AddSingleton<LightroomBridge>();
        services.AddSingleton<ILightroomBridge>(provider => provider.GetRequiredService<LightroomBridge>());
        services.AddSingleton(provider => new LightroomBridgeListener(provider.GetRequiredService<LightroomBridge>(),
            provider.GetRequiredService<IServiceScopeFactory>(), provider.GetRequiredService<ILogger<LightroomBridgeListener>>(),
            LightroomBridgeEndpoint.DefaultPath));
        services.AddSingleton<LightroomSync>();
        services.AddSingleton<ILightroomSetup>(provider => new LightroomSetup(provider.GetRequiredService<ILightroomBridge>(),
            provider.GetRequiredService<IServiceScopeFactory>(), provider.GetRequiredService<ILogger<LightroomSetup>>(),
            Path.Combine(AppDirectories.DataDirectory, "LightroomTemplate")));
        services.AddSingleton<LightroomRemovals>();
        services.AddSingleton<ILightroomRemovals>(provider => provider.GetRequiredService<LightroomRemovals>());
        services.AddSingleton<LightroomEditingService>();
        services.AddSingleton<ILightroomEditingService>(provider => provider.GetRequiredService<LightroomEditingService>());
        services.AddSingleton<LightroomLooks>();
        services.AddSingleton<ILightroomLooks>(provider => provider.GetRequiredService<LightroomLooks>());
        services.AddSingleton<LightroomLookIntake>();
        services.AddSingleton<LightroomExportIntake>();
        services.AddScoped<IHostWorkHandler, LightroomLooksWorkHandler>();
        services.AddSingleton(provider => new LightroomCatalogBackup(provider.GetRequiredService<LightroomSync>(),
            provider.GetRequiredService<IServiceScopeFactory>(), provider.GetRequiredService<TimeProvider>(), HostIdentity.Id,
            provider.GetRequiredService<ILogger<LightroomCatalogBackup>>()));
        services.AddScoped<ILocalFolderRepository, ZalviRel.CatalogClient.Repositories.LocalFolderRepository>();

        services.AddSingleton<IMaterialLibrary>(provider => new MaterialLibrary(provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<ICatalogNotifier>(), provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<MaterialLibrary>>(),
            Path.Combine(AppDirectories.DataDirectory, ZalviRel.Core.Materials.MaterialDefaults.FolderName), ResolveLutRoot(),
            new UserFonts(UserFonts.DefaultFolder(), Path.Combine(AppDirectories.DataDirectory, "installed-fonts.json"),
                provider.GetRequiredService<ILogger<UserFonts>>()),
            () => provider.GetService<ZalviRel.Interfaces.Editing.Resolve.IResolveRenderBridge>()?.IsRunning() == true));
    }

    /// <summary>Starts the Lightroom bridge's listener, the catalogs' backup and the materials' passes.</summary>
    public static void StartLightroom(this IServiceProvider services)
    {
        services.GetRequiredService<LightroomBridgeListener>().StartAsync().GetAwaiter().GetResult();
        services.GetRequiredService<LightroomCatalogBackup>().Start();
        ((MaterialLibrary)services.GetRequiredService<IMaterialLibrary>()).Start();
    }

    /// <summary>The folder DaVinci Resolve reads its LUTs from on this system.</summary>
    private static string ResolveLutRoot() =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Blackmagic Design", "DaVinci Resolve", "Support", "LUT")
            : OperatingSystem.IsMacOS()
                ? "/Library/Application Support/Blackmagic Design/DaVinci Resolve/LUT"
                : "/opt/resolve/LUT";

    private static SupabaseOptions IdentityOptions(IConfiguration configuration) =>
        ZalviRel.Identity.DependencyInjection.ReadOptions(configuration);
}
