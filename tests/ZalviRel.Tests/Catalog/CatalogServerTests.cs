using System.Security.Cryptography;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Tests.Catalog;

[Collection(nameof(StandIn))]
public class CatalogServerTests(StandIn standIn)
{
    private async Task<Shooting> NewShootingAsync()
    {
        var shooting = new Shooting { Title = "Portraits " + Guid.NewGuid() };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        return shooting;
    }

    private async Task<Asset> NewAssetAsync(Guid shootingId, string camera, int iso)
    {
        var asset = new Asset { ContentHash = Guid.NewGuid().ToString("N"), FileName = "IMG", FileExtension = ".jpg", ShootingId = shootingId, CameraModel = camera, Iso = iso };
        await standIn.Get<IAssetRepository>().AddAsync(asset);
        return asset;
    }

    [Fact]
    public async Task AnAssetIsFoundByHashAndFiltersRatedTrashedAndRestored()
    {
        var shooting = await NewShootingAsync();
        var wanted = await NewAssetAsync(shooting.Id, "Z 8", 800);
        await NewAssetAsync(shooting.Id, "Z 8", 100);
        await NewAssetAsync(shooting.Id, "R5", 800);

        Assert.Equal(wanted.Id, (await standIn.Get<IAssetHashRepository>().GetByContentHashAsync(wanted.ContentHash))!.Id);
        var assets = standIn.Get<IAssetRepository>();
        var filter = new AssetQuery { ShootingId = shooting.Id, CameraModels = ["Z 8"], IsoMin = 400 };
        Assert.Equal([wanted.Id], (await assets.QueryAsync(filter)).Select(asset => asset.Id));
        Assert.Equal(3, await assets.CountAsync(new AssetQuery { ShootingId = shooting.Id }));

        await standIn.Get<IAssetMarkRepository>().SetRatingAsync(wanted.Id, 4);
        Assert.Equal([wanted.Id], (await assets.QueryAsync(new AssetQuery { ShootingId = shooting.Id, MinRating = 3 })).Select(asset => asset.Id));

        var bin = standIn.Get<IAssetBinRepository>();
        await bin.TrashAsync([wanted.Id]);
        Assert.NotNull(await bin.GetTrashedByIdAsync(wanted.Id));
        Assert.Equal(2, await assets.CountAsync(new AssetQuery { ShootingId = shooting.Id, ExcludeTrashed = true }));
        await bin.UntrashAsync([wanted.Id]);
        Assert.Null(await bin.GetTrashedByIdAsync(wanted.Id));
    }

    [Fact]
    public async Task ACollectionKeepsItsItemsInOrder()
    {
        var shooting = await NewShootingAsync();
        var first = await NewAssetAsync(shooting.Id, "Z 8", 100);
        var second = await NewAssetAsync(shooting.Id, "Z 8", 200);
        var collections = standIn.Get<ICollectionRepository>();
        var collection = new Collection { Slug = "selects-" + Guid.NewGuid().ToString("N")[..8] };
        await collections.AddAsync(collection);

        await collections.AddItemsAsync(collection.Id, [second.Id, first.Id]);
        var items = (await collections.GetWithItemsAsync(collection.Id)).Items.OrderBy(item => item.SortOrder).ToList();
        Assert.Equal([second.Id, first.Id], items.Select(item => item.AssetId));

        await collections.ReorderItemsAsync(collection.Id, [items[1].Id, items[0].Id]);
        var reordered = (await collections.GetWithItemsAsync(collection.Id)).Items.OrderBy(item => item.SortOrder);
        Assert.Equal([first.Id, second.Id], reordered.Select(item => item.AssetId));
    }

    [Theory]
    [InlineData(200_000)]
    [InlineData(70_000_000)]
    public async Task AnObjectUploadedThroughTheServerReadsBackByteForByte(int size)
    {
        var source = Path.Combine(standIn.DataDirectory, $"upload-{size}.bin");
        var bytes = RandomNumberGenerator.GetBytes(size);
        await File.WriteAllBytesAsync(source, bytes);
        var storage = standIn.Get<IRemoteStorage>();
        var key = $"tests/{Guid.NewGuid():N}.bin";

        await storage.UploadFileAsync(key, source);
        var copy = source + ".back";
        await storage.DownloadFileAsync(key, copy);

        Assert.Equal(size, await storage.GetSizeAsync(key));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(copy));
    }

    [Fact]
    public async Task ClaimedWorkIsNotGivenToASecondHost()
    {
        var shooting = await NewShootingAsync();
        var work = standIn.Get<IHostWorkRepository>();
        Assert.True(await work.TryClaimAsync(HostWorkKind.MediaCache, shooting.Id, Guid.NewGuid(), TimeSpan.FromMinutes(5)));
        Assert.False(await work.TryClaimAsync(HostWorkKind.MediaCache, shooting.Id, Guid.NewGuid(), TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public async Task ARenderOrderIsTakenOnce()
    {
        var shooting = await NewShootingAsync();
        var host = Guid.NewGuid();
        var orders = standIn.Get<IRenderOrderRepository>();
        var order = await orders.AddAsync(new RenderOrder
        {
            ShootingId = shooting.Id, ShootingTitle = shooting.Title, TargetHostId = host, TargetHostName = "Edit bay",
            RequestedByName = "Desk", TimelineName = "Main", PresetName = "H.264",
        });

        Assert.Equal(order.Id, (await orders.GetNextAsync(host, shooting.Id))?.Id);
        Assert.Null(await orders.GetNextAsync(host, shooting.Id));
    }
}
