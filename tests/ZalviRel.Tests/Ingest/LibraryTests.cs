using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Tests.Ingest;

[Collection(nameof(StandIn))]
public class LibraryTests(StandIn standIn)
{
    private string Library => Path.Combine(standIn.DataDirectory, "library");

    [Fact]
    public async Task MovingAssetsToAPhotoShootingFilesTheVideoInItsVideoSibling()
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", Library);
        var client = new Client { Name = "Lena Hart" };
        await standIn.Get<IClientRepository>().AddAsync(client);
        var shootings = standIn.Get<IShootingRepository>();
        var source = new Shooting { Title = "Probe", ClientId = client.Id, ProductionDate = new DateTime(2026, 6, 1) };
        var target = new Shooting { Title = "Feier", ClientId = client.Id, ProductionDate = new DateTime(2026, 6, 2) };
        await shootings.AddAsync(source);
        await shootings.AddAsync(target);

        var assets = standIn.Get<IAssetRepository>();
        var photo = new Asset { ContentHash = Guid.NewGuid().ToString("N"), FileName = "photo", FileExtension = ".jpg" };
        var clip = new Video { ContentHash = Guid.NewGuid().ToString("N"), FileName = "clip", FileExtension = ".mp4" };
        foreach (var asset in new Asset[] { photo, clip })
        {
            asset.ShootingId = source.Id;
            asset.RelativePath = $"probe/{asset.FileName}{asset.FileExtension}";
            Directory.CreateDirectory(Path.Combine(Library, "probe"));
            await File.WriteAllTextAsync(Path.Combine(Library, asset.RelativePath), asset.FileName);
            await assets.AddAsync(asset);
        }

        var runner = standIn.Get<IAssetMoveRunner>();
        var ended = new TaskCompletionSource();
        runner.Changed += () => { if (runner.Current is null && runner.LastResult is not null) ended.TrySetResult(); };
        Assert.True(runner.TryStart([photo.Id, clip.Id], target.Id, target.Title));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Empty(runner.LastResult.Skipped);
        Assert.Equal(2, runner.LastResult.Moved);
        var movedPhoto = (await assets.GetByIdAsync(photo.Id))!;
        var movedClip = (await assets.GetByIdAsync(clip.Id))!;
        Assert.Equal(target.Id, movedPhoto.ShootingId);
        var sibling = (await shootings.GetByIdAsync(movedClip.ShootingId!.Value))!;
        Assert.NotEqual(target.Id, sibling.Id);
        Assert.Equal((ShootingKind.Video, "Feier", client.Id), (sibling.Kind, sibling.Title, sibling.ClientId));
        foreach (var asset in new[] { movedPhoto, movedClip })
        {
            Assert.Equal(asset.FileName, await File.ReadAllTextAsync(Path.Combine(Library, asset.RelativePath!)));
        }
        Assert.False(File.Exists(Path.Combine(Library, "probe", "photo.jpg")));
    }
}
