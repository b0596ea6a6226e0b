using Bunit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Desktop;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.StandIn.Lightroom;
using ZalviRel.Tests.UI;
using ZalviRel.UI.Pages.Editing;
using ZalviRel.UI.Services.Editing;

namespace ZalviRel.Tests.Editing;

/// <summary>The program's Lightroom side, started as the program starts it, with the stand-in Lightroom as the plug-in.</summary>
[Collection(nameof(StandIn))]
public sealed class LightroomTests(StandIn standIn) : IAsyncLifetime
{
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(41);
    private readonly FakeTimeProvider _time = new(DateTimeOffset.UtcNow);
    private ServiceProvider _program = null!;

    public Task InitializeAsync()
    {
        _program = new ServiceCollection().AddDesktop(standIn.Configuration).AddSingleton<TimeProvider>(_time).BuildServiceProvider();
        _program.StartLightroom();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _program.DisposeAsync();

    private T Get<T>() where T : notnull => _program.CreateScope().ServiceProvider.GetRequiredService<T>();

    private StandInLightroom Lightroom(string catalog = "", string? token = null)
    {
        var endpoint = LightroomBridgeEndpoint.TryRead(LightroomBridgeEndpoint.DefaultPath)!;
        return new StandInLightroom(token is null ? endpoint : endpoint with { Token = token }, catalog, writeLock: false);
    }

    /// <summary>A shooting with one picture in its folder, and Lightroom's empty template catalog.</summary>
    private async Task<(Shooting Shooting, Asset Photo, string Folder)> ShootingAsync(string title)
    {
        var library = Path.Combine(standIn.DataDirectory, "lightroom-library");
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var template = Path.Combine(Get<ILightroomSetup>().TemplateFolder, "template.lrcat");
        Directory.CreateDirectory(Path.GetDirectoryName(template)!);
        File.Create(template).Dispose();

        var shooting = new Shooting { Title = title, ProductionDate = new DateTime(2026, 6, 1) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        var folder = Path.Combine(library, title);
        var file = Picture(Path.Combine(folder, "photo.jpg"), MagickColors.SteelBlue);
        var photo = new Asset
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file),
            FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = $"{title}/photo.jpg"
        };
        await standIn.Get<IAssetRepository>().AddAsync(photo);
        return (shooting, photo, folder);
    }

    private static int _pictures;

    /// <summary>A picture of its own size, so that no other test's picture has its content.</summary>
    private static string Picture(string path, MagickColor color)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new MagickImage(color, (uint)(100 + Interlocked.Increment(ref _pictures)), 48);
        image.Write(path, MagickFormat.Jpeg);
        return path;
    }

    private static async Task<Asset> EventuallyAsync(Func<Task<Asset>> read, Func<Asset, bool> done)
    {
        for (var round = 0; round < 100; round++)
        {
            if (await read() is var asset && done(asset))
                return asset;
            await Task.Delay(100);
        }

        return await read();
    }

    /// <summary>Answers the commands that come until an open has been answered.</summary>
    private static async Task AnswerOpenAsync(StandInLightroom lightroom)
    {
        while (await lightroom.HandleNextAsync(TimeSpan.FromSeconds(20)) != LightroomBridgeProtocol.Commands.Open)
            Assert.True(lightroom.Handled.Count < 5);
    }

    private async Task<LightroomOpenResult> OpenAsync(StandInLightroom lightroom, Guid shootingId, Guid owner)
    {
        var opening = Get<ILightroomEditingService>().OpenAsync(shootingId, owner, "Lena");
        await AnswerOpenAsync(lightroom);
        return await opening;
    }

    [Fact]
    public async Task HelloConnectsSilenceDisconnectsAndAWrongTokenIsRefused()
    {
        var bridge = Get<ILightroomBridge>();
        _time.Advance(Silence);
        using var stranger = Lightroom(token: "not-the-token");
        using var lightroom = Lightroom();

        Assert.False(await stranger.HelloAsync());
        Assert.False(bridge.IsConnected);
        Assert.True(await lightroom.HelloAsync());
        Assert.True(bridge.IsConnected);
        _time.Advance(Silence);
        Assert.False(bridge.IsConnected);
    }

    [Fact]
    public async Task AShootingOpenedInLightroomReachesThePlugInAndItsAnswerComesBack()
    {
        var (shooting, photo, folder) = await ShootingAsync("lightroom-open");
        using var lightroom = Lightroom();
        await lightroom.HelloAsync();
        var owner = Guid.NewGuid();

        var result = await OpenAsync(lightroom, shooting.Id, owner);
        await standIn.Get<IShootingRepository>().ReleaseEditingLockAsync(shooting.Id, owner);

        Assert.Equal((LightroomOpenStatus.Opened, 1, 0), (result.Status, result.Photos, result.Missing));
        Assert.Equal(Path.Combine(folder, "Lightroom", "lightroom-open.lrcat"), result.OpenCatalog);
        Assert.Equal(result.OpenCatalog, lightroom.CatalogPath);
        Assert.Equal(LightroomOpenStatus.OtherCatalogOpen,
            (await Get<ILightroomEditingService>().OpenAsync((await ShootingAsync("lightroom-other")).Shooting.Id, owner, "Lena")).Status);
    }

    [Fact]
    public async Task TheShootingDetailShowsLightroomConnectedOpensTheShootingThereAndEndingTheEditingLiftsTheLock()
    {
        var (shooting, _, folder) = await ShootingAsync("lightroom-detail");
        await using var window = Screens.Window(standIn.Configuration);
        window.Services.StartLightroom();
        using var lightroom = Lightroom();
        await lightroom.HelloAsync();
        var detail = window.Render<ShootingDetail>(parameters => parameters.Add(page => page.Id, shooting.Id));
        detail.WaitForAssertion(() => Assert.Contains("Connected to Lightroom", detail.Markup), Screens.Wait);

        var opening = Screens.Button(detail, "Open in Lightroom").ClickAsync(new());
        await AnswerOpenAsync(lightroom);
        await opening;
        Assert.Equal(Path.Combine(folder, "Lightroom", "lightroom-detail.lrcat"), lightroom.CatalogPath);
        var shootings = standIn.Get<IShootingRepository>();
        Assert.Equal(window.Services.GetRequiredService<EditingSessionProvider>().SessionId, (await shootings.GetByIdAsync(shooting.Id))!.EditingLockOwner);

        await Screens.Button(detail, "End editing").ClickAsync(new());
        Assert.Null((await shootings.GetByIdAsync(shooting.Id))!.EditingLockOwner);
    }

    [Fact]
    public async Task AnExportWrittenIntoTheOutputFolderIsTakenIn()
    {
        var (shooting, photo, folder) = await ShootingAsync("lightroom-export");
        using var lightroom = Lightroom();
        await lightroom.HelloAsync();
        var owner = Guid.NewGuid();
        Assert.Equal(LightroomOpenStatus.Opened, (await OpenAsync(lightroom, shooting.Id, owner)).Status);
        await standIn.Get<IShootingRepository>().ReleaseEditingLockAsync(shooting.Id, owner);

        var export = Picture(Path.Combine(folder, "Output", "photo.jpg"), MagickColors.Orange);
        var edited = await EventuallyAsync(async () => (await standIn.Get<IAssetRepository>().GetByIdAsync(photo.Id))!,
            asset => asset.EditedContentHash is not null);

        Assert.Equal(await standIn.Get<IContentHasher>().ComputeHashAsync(export), edited.EditedContentHash);
        Assert.Equal("lightroom-export/Output/photo.jpg", edited.EditedRelativePath);
    }

    [Fact]
    public async Task AnExportThePlugInPostsIsStoredInTheOutputFolderAndANonPictureIsRefused()
    {
        var (_, photo, folder) = await ShootingAsync("lightroom-posted");
        using var lightroom = Lightroom();
        var export = Picture(Path.Combine(standIn.DataDirectory, "posted", "photo.tif"), MagickColors.Olive);
        var notAPicture = Path.Combine(standIn.DataDirectory, "posted", "photo.txt");
        await File.WriteAllTextAsync(notAPicture, "no picture");

        Assert.Contains("unsupportedFormat", await lightroom.ExportAsync(photo.Id, notAPicture));
        Assert.Contains("linked", await lightroom.ExportAsync(photo.Id, export));

        var edited = (await standIn.Get<IAssetRepository>().GetByIdAsync(photo.Id))!;
        Assert.Equal("lightroom-posted/Output/photo.tif", edited.EditedRelativePath);
        Assert.Equal(await standIn.Get<IContentHasher>().ComputeHashAsync(export), edited.EditedContentHash);
        Assert.Equal(["photo.tif"], Directory.GetFiles(Path.Combine(folder, "Output")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task OriginalsWithASmartPreviewAreReleasedOnlyOnceTheCloudHoldsThem()
    {
        var (shooting, photo, folder) = await ShootingAsync("lightroom-release");
        using var lightroom = Lightroom();
        await lightroom.HelloAsync();
        var owner = Guid.NewGuid();
        var opened = await OpenAsync(lightroom, shooting.Id, owner);
        var editing = Get<ILightroomEditingService>();

        async Task<LightroomReleaseResult> ReleaseAsync()
        {
            var releasing = editing.ReleaseOriginalsAsync(shooting.Id);
            while (await lightroom.HandleNextAsync(TimeSpan.FromSeconds(20)) != LightroomBridgeProtocol.Commands.SmartPreviews)
                Assert.True(lightroom.Handled.Count < 8);
            return await releasing;
        }

        var refused = await ReleaseAsync();
        await standIn.Get<ZalviRel.Interfaces.Storage.IShootingTransferService>().PushAsync(shooting.Id);
        var released = await ReleaseAsync();
        await standIn.Get<IShootingRepository>().ReleaseEditingLockAsync(shooting.Id, owner);

        Assert.Equal(LightroomReleaseStatus.NotFullyBackedUp, refused.Status);
        Assert.Equal((LightroomReleaseStatus.Released, 1, 1), (released.Status, released.SmartPreviews, released.FilesDeleted));
        Assert.False(File.Exists(Path.Combine(folder, "photo.jpg")));
        Assert.True(File.Exists(Path.Combine(Path.ChangeExtension(opened.OpenCatalog!, null) + " Smart Previews.lrdata", $"{photo.Id:N}.dng")));
    }

    [Fact]
    public async Task LooksQueuedWhileLightroomRunsAreRenderedWhenItQuits()
    {
        var (shooting, photo, _) = await ShootingAsync("lightroom-looks");
        var elsewhere = Path.Combine(standIn.DataDirectory, "elsewhere", "Portfolio.lrcat");
        using (var running = Lightroom(elsewhere))
        {
            await running.HelloAsync();
            var looks = Get<ILightroomLooks>();
            var asked = await looks.RenderAsync(shooting.Id, switchCatalog: false);
            Assert.Equal((LightroomLooksStatus.OtherCatalogOpen, elsewhere), (asked.Status, asked.OpenCatalog));
            looks.RenderWhenLightroomQuits(shooting.Id);
        }

        _time.Advance(Silence);
        using var restarted = Lightroom(elsewhere);
        await restarted.HelloAsync();
        await AnswerOpenAsync(restarted);

        var rendered = await EventuallyAsync(async () => (await standIn.Get<IAssetRepository>().GetByIdAsync(photo.Id))!,
            asset => asset.LookContentHash is not null);
        Assert.Equal(photo.ContentHash, rendered.LookContentHash);
        Assert.NotEqual(elsewhere, restarted.CatalogPath);
    }
}
