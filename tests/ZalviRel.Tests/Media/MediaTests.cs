using System.Diagnostics;
using ImageMagick;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Media;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Tests.Media;

[Collection(nameof(StandIn))]
public class MediaTests(StandIn standIn)
{
    private string Library => Path.Combine(standIn.DataDirectory, "library");

    /// <summary>A file in the library, catalogued as an asset of a new shooting.</summary>
    private async Task<Asset> CatalogueAsync(string fileName, Asset asset)
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", Library);
        var shooting = new Shooting { Title = "Media " + Guid.NewGuid() };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        asset.ShootingId = shooting.Id;
        asset.RelativePath = $"{shooting.Id:N}/{fileName}";
        asset.ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(Path.Combine(Library, fileName));
        Directory.CreateDirectory(Path.Combine(Library, $"{shooting.Id:N}"));
        File.Move(Path.Combine(Library, fileName), Path.Combine(Library, asset.RelativePath));
        await standIn.Get<IAssetRepository>().AddAsync(asset);
        return asset;
    }

    private string Photo(string fileName, uint width, uint height, Action<IExifProfile>? exif = null)
    {
        Directory.CreateDirectory(Library);
        using var image = new MagickImage(MagickColors.SteelBlue, width, height);
        if (exif is not null)
        {
            var profile = new ExifProfile();
            exif(profile);
            image.SetProfile(profile);
        }
        var path = Path.Combine(Library, fileName);
        image.Write(path);
        return path;
    }

    private static async Task FfmpegAsync(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-y", .. arguments]) { RedirectStandardError = true })!;
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
    }

    private static uint LongEdge(string path)
    {
        using var image = new MagickImage(path);
        return Math.Max(image.Width, image.Height);
    }

    [Fact]
    public async Task APhotoGetsItsThumbnailAndPreviewAtTheirSizes()
    {
        Photo("big.jpg", 3000, 2000);
        var asset = await CatalogueAsync("big.jpg", new Asset { ContentHash = "", FileName = "big", FileExtension = ".jpg" });
        var thumbnails = standIn.Get<IThumbnailService>();

        var thumbnail = await thumbnails.GetOrCreateAsync(asset);
        var preview = await thumbnails.GetOrCreatePreviewAsync(asset);

        Assert.Equal(512u, LongEdge(thumbnail!));
        Assert.Equal(2560u, LongEdge(preview!));
        Assert.Equal(thumbnail, thumbnails.TryGetCachedPath(asset.ContentHash));
    }

    [Fact]
    public async Task CaptureMetadataIsReadFromExif()
    {
        var path = Photo("exif.jpg", 600, 400, exif =>
        {
            exif.SetValue(ExifTag.Make, "Nikon");
            exif.SetValue(ExifTag.Model, "Z 8");
            exif.SetValue(ExifTag.ISOSpeedRatings, [(ushort)800]);
            exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
            exif.SetValue(ExifTag.DateTimeOriginal, "2026:05:01 14:30:00");
        });

        var metadata = await standIn.Get<ICaptureMetadataExtractor>().ExtractAsync(path, AssetMediaType.Photo);

        Assert.Equal(("Nikon", "Z 8", 800, 2.8), (metadata.CameraMake, metadata.CameraModel, metadata.Iso, metadata.Aperture));
        Assert.Equal(new DateTime(2026, 5, 1, 14, 30, 0), metadata.DateTaken);
        Assert.Equal((600, 400), (metadata.PixelWidth, metadata.PixelHeight));
    }

    [Fact]
    public async Task AFileNoDecoderReadsIsMarkedUnsupported()
    {
        Directory.CreateDirectory(Library);
        var path = Path.Combine(Library, "broken.jpg");
        await File.WriteAllBytesAsync(path, [1, 2, 3, 4, 5, 6, 7, 8]);
        var hash = await standIn.Get<IContentHasher>().ComputeHashAsync(path);
        var thumbnails = standIn.Get<IThumbnailService>();

        Assert.Null(await thumbnails.GenerateAsync(path, AssetMediaType.Photo, hash));
        Assert.True(thumbnails.IsUnsupported(hash));
    }

    [Fact]
    public async Task AVideoIsProbedProxiedAndSplitAtAKeyframe()
    {
        Directory.CreateDirectory(Library);
        await FfmpegAsync("-f", "lavfi", "-i", "testsrc=duration=4:size=320x240:rate=25", "-f", "lavfi", "-i", "sine=duration=4",
            "-g", "25", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Path.Combine(Library, "clip.mp4"));
        var asset = await CatalogueAsync("clip.mp4", new Video { ContentHash = "", FileName = "clip", FileExtension = ".mp4" });

        var split = standIn.Get<IVideoSplitService>();
        var probe = (await split.ProbeAsync(asset.Id))!;
        Assert.InRange(probe.Duration.TotalSeconds, 3.9, 4.1);
        Assert.Equal([0d, 1d, 2d, 3d], probe.KeyframeTimesSeconds.Select(time => Math.Round(time, 1)));

        var proxies = standIn.Get<IVideoProxyService>();
        var done = new TaskCompletionSource();
        using var subscription = proxies.Subscribe(hash => { if (hash == asset.ContentHash) done.TrySetResult(); });
        proxies.Enqueue(asset);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(ProxyState.Ready, proxies.GetState(asset.ContentHash));
        Assert.All(Enum.GetValues<ProxyArtifact>(), artifact => Assert.True(File.Exists(proxies.TryGetArtifactPath(asset.ContentHash, artifact))));

        var result = await split.SplitAsync(asset.Id, [new SplitSegment { InSeconds = 1.4, OutSeconds = 2.6, Name = "Toast" }], AssetRetention.Keep);
        var take = Assert.Single(result.Items);
        Assert.Equal((VideoSplitStatus.Created, 1d, 3d), (take.Status, take.SnappedInSeconds, take.SnappedOutSeconds));
        var cut = (await standIn.Get<IAssetRepository>().GetByIdAsync(take.DerivedAssetId!.Value))!;
        var cutProbe = await standIn.Get<IVideoProbeService>().ProbeAsync(Path.Combine(Library, cut.RelativePath!));
        Assert.InRange(cutProbe!.Duration.TotalSeconds, 1.9, 2.5);
    }

    [Fact]
    public async Task ACollectionGetsItsPortfolioRenditions()
    {
        Photo("portfolio.jpg", 3000, 2000);
        var asset = await CatalogueAsync("portfolio.jpg", new Asset { ContentHash = "", FileName = "portfolio", FileExtension = ".jpg" });
        var collections = standIn.Get<ICollectionRepository>();
        var collection = new Collection { Slug = "portfolio-" + Guid.NewGuid().ToString("N")[..8] };
        await collections.AddAsync(collection);
        await collections.AddItemsAsync(collection.Id, [asset.Id]);

        var renditions = standIn.Get<IPortfolioRenditionService>();
        var finished = new TaskCompletionSource<RenditionProgress>();
        using var subscription = renditions.Subscribe(progress =>
        {
            if (progress.CollectionId == collection.Id && (progress.Completed == progress.Total || progress.Error is not null)) finished.TrySetResult(progress);
        });
        renditions.Enqueue(collection.Id);
        var outcome = await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Null(outcome.Error);
        var rendered = Directory.GetFiles(RenditionDefaults.CacheRoot, asset.ContentHash + "*", SearchOption.AllDirectories);
        Assert.Contains(rendered, file => LongEdge(file) == RenditionDefaults.LongEdge(RenditionSize.Grid480));
    }
}
