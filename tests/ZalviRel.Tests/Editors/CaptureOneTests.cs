using System.Diagnostics;
using Microsoft.Data.Sqlite;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Tests.Editors;

[Collection(nameof(StandIn))]
public sealed class CaptureOneTests(StandIn standIn)
{
    [Fact]
    public async Task TheKeepersGoToASessionInTheWorkingRootAndComeBackWithTheirLinkedExport()
    {
        var library = Path.Combine(standIn.DataDirectory, "c1-library");
        var working = Path.Combine(standIn.DataDirectory, "c1-working");
        var settings = standIn.Get<ISettingsRepository>();
        await settings.SetValueAsync("LibraryRoot", library);
        await settings.SetValueAsync("WorkingRoot", working);
        var shooting = new Shooting { Title = "Portrait", ProductionDate = new DateTime(2026, 5, 9) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        Asset keeper = null!;
        foreach (var name in new[] { "IMG_1", "IMG_2" })
        {
            var file = Path.Combine(library, "portrait", name + ".jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, "the original " + name);
            var asset = new Asset
            {
                ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file), FileName = name, FileExtension = ".jpg",
                ShootingId = shooting.Id, RelativePath = $"portrait/{name}.jpg", EditorPick = name == "IMG_1" ? EditorPick.Picked : EditorPick.None,
            };
            await standIn.Get<IAssetRepository>().AddAsync(asset);
            keeper ??= asset;
        }
        var captureOne = standIn.Get<ICaptureOneEditingService>();

        // Capture One is not installed here, so the launch fails once the session is made.
        var opened = await captureOne.OpenAsync(shooting.Id, includeAllAssets: false);

        Assert.Equal((CaptureOneOpenStatus.LaunchFailed, 1), (opened.Status, opened.MovedFiles));
        Assert.Equal(Path.Combine(working, "portrait", "portrait.cosessiondb"), opened.SessionPath);
        Assert.True(File.Exists(Path.Combine(working, "portrait", "IMG_1.jpg")));
        Assert.True(File.Exists(Path.Combine(library, "portrait", "IMG_2.jpg")));
        using (var session = new SqliteConnection($"Data Source={opened.SessionPath};Pooling=false"))
        {
            session.Open();
            using var read = session.CreateCommand();
            read.CommandText = "SELECT ZCAPTURENAMINGNAME || ZRELATIVEPATH FROM ZCOLLECTION, ZPATHLOCATION WHERE ZPATHLOCATION.Z_PK = ZCAPTUREDESTINATIONLOCATION";
            Assert.Equal("portrait.", read.ExecuteScalar());
        }

        var noticed = new TaskCompletionSource();
        using (await captureOne.WatchExportsAsync(shooting.Id, () => noticed.TrySetResult()))
        {
            var export = Path.Combine(working, "portrait", "Output", "IMG_1.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(export)!);
            using var ffmpeg = Process.Start("ffmpeg", ["-y", "-loglevel", "error", "-f", "lavfi", "-i", "color=red:s=32x32", "-frames:v", "1", export]);
            await ffmpeg.WaitForExitAsync();
            await noticed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        Assert.True(await captureOne.HasExportsAsync(shooting.Id));
        Assert.Equal(1, await captureOne.LinkExportsAsync(shooting.Id));
        Assert.Equal(1, await captureOne.MoveBackToLibraryAsync(shooting.Id));
        await settings.SetValueAsync("WorkingRoot", string.Empty);

        var linked = (await standIn.Get<IAssetRepository>().GetByIdAsync(keeper.Id))!;
        Assert.Equal(("portrait/Output/IMG_1.jpg", StorageLocation.Home), (linked.EditedRelativePath, linked.StorageLocation));
        Assert.True(File.Exists(Path.Combine(library, "portrait", "Output", "IMG_1.jpg")));
        Assert.True(File.Exists(Path.Combine(library, "portrait", "IMG_1.jpg")));
        Assert.False(Directory.Exists(Path.Combine(working, "portrait")));
    }
}
