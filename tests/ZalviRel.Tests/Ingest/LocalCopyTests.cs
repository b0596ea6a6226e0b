using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Tests.Ingest;

[Collection(nameof(StandIn))]
public class LocalCopyTests(StandIn standIn)
{
    private async Task<(Shooting Shooting, Asset Asset, string File)> PhotoShootingAsync(string title)
    {
        var library = Path.Combine(standIn.DataDirectory, "copies-library");
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var shooting = new Shooting { Title = title, ProductionDate = new DateTime(2026, 5, 9) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        var file = Path.Combine(library, title, "photo.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, "the photo of " + title);
        var asset = new Asset
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file),
            FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = $"{title}/photo.jpg"
        };
        await standIn.Get<IAssetRepository>().AddAsync(asset);
        return (shooting, asset, file);
    }

    [Fact]
    public async Task APushedShootingIsReleasedAndRestoredButNeverBeforeItIsUploaded()
    {
        var (shooting, asset, file) = await PhotoShootingAsync("hochzeit");
        var copies = standIn.Get<ILocalCopyService>();

        var refused = await copies.ReleaseAsync(shooting.Id);
        Assert.Equal((LocalCopyReleaseStatus.NotFullyBackedUp, 0), (refused.Status, refused.FilesDeleted));
        Assert.True(File.Exists(file));

        Assert.Equal(1, (await standIn.Get<IShootingTransferService>().PushAsync(shooting.Id)).Transferred);
        var released = await copies.ReleaseAsync(shooting.Id);

        Assert.Equal((LocalCopyReleaseStatus.Released, 1), (released.Status, released.FilesDeleted));
        Assert.False(File.Exists(file));
        Assert.NotNull(await standIn.Get<IAssetRepository>().GetByIdAsync(asset.Id));
        var places = await standIn.Get<IAssetLocationRepository>().GetCopiesAsync(shooting.Id);
        Assert.DoesNotContain(places, copy => copy.Kind == AssetCopyKind.Library);
        Assert.Contains(places, copy => copy.Kind == AssetCopyKind.Bucket);

        var restored = await copies.RestoreAsync(shooting.Id);

        Assert.Equal((1, 0), (restored.Transferred, restored.Failed.Count));
        Assert.Equal(asset.ContentHash, await standIn.Get<IContentHasher>().ComputeHashAsync(file));
        Assert.Contains(await standIn.Get<IAssetLocationRepository>().GetCopiesAsync(shooting.Id), copy => copy.Kind == AssetCopyKind.Library);
    }

    [Fact]
    public async Task AShootingOpenForEditingKeepsItsLocalCopy()
    {
        var (shooting, _, file) = await PhotoShootingAsync("redaktion");
        await standIn.Get<IShootingTransferService>().PushAsync(shooting.Id);
        var editor = Guid.NewGuid();
        Assert.True(await standIn.Get<IShootingRepository>().TryAcquireEditingLockAsync(shooting.Id, editor, "Lena", false));

        var result = await standIn.Get<ILocalCopyService>().ReleaseAsync(shooting.Id);
        await standIn.Get<IShootingRepository>().ReleaseEditingLockAsync(shooting.Id, editor);

        Assert.Equal(LocalCopyReleaseStatus.InUse, result.Status);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task TrashedAssetsGoToTheBinAndKeepTheirFiles()
    {
        var (shooting, asset, file) = await PhotoShootingAsync("ausschuss");
        // One without a file in the library, as an asset not on local media is.
        var elsewhere = new Asset { ContentHash = "ausschuss-elsewhere", FileName = "clip", FileExtension = ".mp4", ShootingId = shooting.Id };
        await standIn.Get<IAssetRepository>().AddAsync(elsewhere);

        Assert.Equal(2, await standIn.Get<IAssetTrashService>().TrashAsync([asset.Id, elsewhere.Id]));

        Assert.Contains(await standIn.Get<IAssetBinRepository>().GetTrashedAsync(), trashed => trashed.Id == asset.Id);
        Assert.True(File.Exists(file));
    }
}
