using System.Diagnostics;
using ImageMagick;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Core.Ingest.Relocation;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Devices;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Core.Storage.DiskBackup;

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

    [Fact]
    public async Task ACardIsScannedAndImportedAndASecondScanKnowsItsFiles()
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", Library);
        var card = Directory.CreateTempSubdirectory("zalvirel-card-").FullName;
        Directory.CreateDirectory(Path.Combine(card, "DCIM", "100CANON"));
        using (var image = new MagickImage(MagickColors.Orange, 64, 48))
        {
            image.Write(Path.Combine(card, "DCIM", "100CANON", "IMG_0001.JPG"));
        }
        await File.WriteAllTextAsync(Path.Combine(card, "DCIM", "100CANON", "IMG_0001.xmp"), "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/>");
        await File.WriteAllBytesAsync(Path.Combine(card, "DCIM", "100CANON", "MVI_0002.MP4"), [1, 2, 3]);
        var shooting = new Shooting { Title = "Karte", ProductionDate = new DateTime(2026, 7, 1) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);

        var ingest = standIn.Get<IIngestService>();
        var scan = await ingest.ScanAsync(card);
        Assert.Equal((2, 0, 1), (scan.NewCount, scan.KnownCount, scan.WithSidecarsCount));

        var runner = standIn.Get<IIngestRunner>();
        var ended = new TaskCompletionSource();
        runner.Changed += () => { if (runner.LastResult is not null || runner.Failure is not null) ended.TrySetResult(); };
        Assert.True(runner.TryStart(scan, shooting.Id, "Karte"));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(runner.Failure);
        Assert.Equal(2, runner.LastResult.ImportedCount);
        var imported = runner.LastResult.Items.ToDictionary(item => item.File.FileName, item => item.TargetPath);
        Assert.True(File.Exists(imported["IMG_0001.JPG"]));
        Assert.True(File.Exists(Path.ChangeExtension(imported["IMG_0001.JPG"], ".xmp")));
        Assert.True(File.Exists(Path.Combine(card, "DCIM", "100CANON", "IMG_0001.JPG")));
        Assert.Equal(2, runner.LastResult.ShootingIds.Count);
        var video = (await standIn.Get<IShootingRepository>().GetByIdAsync(runner.LastResult.ShootingIds.Single(id => id != shooting.Id)))!;
        Assert.Equal(ShootingKind.Video, video.Kind);
        var photo = Assert.Single(await standIn.Get<IAssetRepository>().QueryAsync(new AssetQuery { ShootingId = shooting.Id }));
        var copies = await standIn.Get<IAssetLocationRepository>().GetCopiesAsync(shooting.Id, photo.Id);
        Assert.Equal(AssetOriginState.Here, AssetOrigin.Of(photo, copies, HostIdentity.InstallationId, new HashSet<Guid>()));

        var again = await ingest.ScanAsync(card);
        Assert.Equal((0, 2), (again.NewCount, again.KnownCount));
    }

    [Fact]
    public async Task TheLibraryRootMovesWithItsFilesAndTheSettingFollows()
    {
        var from = Path.Combine(standIn.DataDirectory, "root-from");
        var to = Path.Combine(standIn.DataDirectory, "root-to");
        var settings = standIn.Get<ISettingsRepository>();
        await settings.SetValueAsync("LibraryRoot", from);
        var shooting = new Shooting { Title = "Umzug" };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        Directory.CreateDirectory(Path.Combine(from, "umzug"));
        await File.WriteAllTextAsync(Path.Combine(from, "umzug", "photo.jpg"), "photo");
        await standIn.Get<IAssetRepository>().AddAsync(new Asset
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(Path.Combine(from, "umzug", "photo.jpg")),
            FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = "umzug/photo.jpg"
        });

        var runner = standIn.Get<IRootRelocationRunner>();
        var ended = new TaskCompletionSource();
        runner.Changed += () => { if (runner.Current is null) ended.TrySetResult(); };
        Assert.True(runner.TryStart(RootKind.Library, to));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(to, await settings.GetValueAsync("LibraryRoot"));
        Assert.Equal("photo", await File.ReadAllTextAsync(Path.Combine(to, "umzug", "photo.jpg")));
        Assert.False(File.Exists(Path.Combine(from, "umzug", "photo.jpg")));
    }

    [Fact]
    public async Task TheLibraryIsBackedUpToADiskFolderButNeverIntoItself()
    {
        var library = Path.Combine(standIn.DataDirectory, "backup-library");
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var shooting = new Shooting { Title = "Sicherung" };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        Directory.CreateDirectory(Path.Combine(library, "sicherung"));
        var source = Path.Combine(library, "sicherung", "photo.jpg");
        await File.WriteAllTextAsync(source, "backed up");
        await standIn.Get<IAssetRepository>().AddAsync(new Asset
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(source),
            FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = "sicherung/photo.jpg"
        });
        // A trashed asset with no file in the library, as one not on local media is.
        var elsewhere = new Asset { ContentHash = "sicherung-elsewhere", FileName = "clip", FileExtension = ".mp4", ShootingId = shooting.Id };
        await standIn.Get<IAssetRepository>().AddAsync(elsewhere);
        await standIn.Get<IAssetBinRepository>().TrashAsync([elsewhere.Id]);

        var backups = standIn.Get<IDiskBackupService>();
        Assert.Equal(DiskBackupRefusal.TargetInsideLibrary, (await backups.PlanAsync(Path.Combine(library, "backup"))).Refusal);

        var target = Path.Combine(standIn.DataDirectory, "backup-disk");
        var runner = standIn.Get<IDiskBackupRunner>();
        var ended = new TaskCompletionSource();
        runner.Changed += () => { if (runner.TargetRoot is null) ended.TrySetResult(); };
        Assert.True(runner.TryStart(target));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.NotNull(runner.LastResult);
        Assert.Contains(Directory.EnumerateFiles(target, "photo.jpg", SearchOption.AllDirectories),
            copy => File.ReadAllText(copy) == "backed up");
    }

    [Fact]
    public async Task AShootingIsArchivedToItsConnectedDrive()
    {
        var drive = Directory.CreateTempSubdirectory("zalvirel-archive-").FullName;
        using (var mount = Process.Start("mount", ["-t", "tmpfs", "-o", "size=2g", "tmpfs", drive])) await mount.WaitForExitAsync();
        try
        {
            var library = Path.Combine(standIn.DataDirectory, "archive-library");
            await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
            var shooting = new Shooting { Title = "Archiv", ProductionDate = new DateTime(2026, 3, 4) };
            await standIn.Get<IShootingRepository>().AddAsync(shooting);
            Directory.CreateDirectory(Path.Combine(library, "archiv"));
            var source = Path.Combine(library, "archiv", "photo.jpg");
            await File.WriteAllTextAsync(source, "archived");
            await standIn.Get<IAssetRepository>().AddAsync(new Asset
            {
                ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(source),
                FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = "archiv/photo.jpg"
            });
            var target = await standIn.Get<IArchiveDriveScanner>().RegisterAsync(drive);

            var result = await standIn.Get<IArchiveService>().BackUpShootingAsync(shooting.Id, target.TargetId);

            Assert.True(result.Succeeded, string.Join("; ", result.Failures));
            Assert.Contains(Directory.EnumerateFiles(drive, "photo.jpg", SearchOption.AllDirectories),
                copy => File.ReadAllText(copy) == "archived");
            Assert.True(File.Exists(source));
        }
        finally
        {
            using var unmount = Process.Start("umount", [drive]);
            await unmount.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task AnOldFolderIsFoundByTheStocktakeAndImportedAsAShooting()
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", Library);
        var drive = Directory.CreateTempSubdirectory("zalvirel-stocktake-").FullName;
        var folder = Path.Combine(drive, "2019 Sommerfest");
        Directory.CreateDirectory(folder);
        using (var image = new MagickImage(MagickColors.Teal, 40, 30)) image.Write(Path.Combine(folder, "DSC_0001.JPG"));
        await File.WriteAllTextAsync(Path.Combine(drive, "notes.txt"), "not media");

        var found = await standIn.Get<IInventoryDiscoveryService>().DiscoverAsync([drive], minimumFileBytes: 1);
        var candidate = Assert.Single(found.Candidates);
        Assert.Equal(folder, candidate.FolderPath);

        var runner = standIn.Get<IInventoryRunner>();
        var ended = new TaskCompletionSource();
        runner.Changed += () => { if (runner.Current is null) ended.TrySetResult(); };
        Assert.True(runner.TryStart([new InventoryImportEntry(folder, "Sommerfest", null, null, candidate.MediaFileCount)], queueAnalysis: false));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(1, runner.LastResult.ShootingCount);
        var shooting = (await standIn.Get<IShootingRepository>().GetByIdAsync(runner.LastResult.Folders[0].ShootingId!.Value))!;
        Assert.Equal("Sommerfest", shooting.Title);
        var asset = Assert.Single(await standIn.Get<IAssetRepository>().QueryAsync(new AssetQuery { ShootingId = shooting.Id }));
        Assert.True(File.Exists(Path.Combine(Library, asset.RelativePath!)));
    }
}
