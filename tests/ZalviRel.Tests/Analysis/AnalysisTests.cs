using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Analysis.Services;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Tests.Analysis;

[Collection(nameof(StandIn))]
public class AnalysisTests(StandIn standIn)
{
    [Fact]
    public async Task TwoNearIdenticalPhotosAreScoredAndGroupedWhileTheModelsWaitForALicence()
    {
        var library = Path.Combine(standIn.DataDirectory, "analysis");
        Directory.CreateDirectory(library);
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var shooting = new Shooting { Title = "Pair " + Guid.NewGuid() };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);

        var ids = new List<Guid>();
        foreach (var (name, shade) in new[] { ("a.jpg", 0.0), ("b.jpg", 3.0) })
        {
            using var image = new MagickImage("pattern:checkerboard", new MagickReadSettings { Width = 800, Height = 600 });
            image.Draw(new Drawables().FillColor(MagickColors.Red).Circle(400, 300, 400, 420));
            image.Evaluate(Channels.All, EvaluateOperator.Add, new Percentage(shade));
            var path = Path.Combine(library, name);
            image.Write(path);
            var asset = new Asset
            {
                ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(path),
                FileName = name[..1], FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = name,
            };
            await standIn.Get<IAssetRepository>().AddAsync(asset);
            ids.Add(asset.Id);
        }

        var queue = standIn.Services.GetRequiredService<IAssetAnalysisQueue>();
        ids.ForEach(queue.Enqueue);

        var assets = standIn.Get<IAssetRepository>();
        IReadOnlyList<Asset> analysed = [];
        for (var wait = 0; wait < 100 && !(analysed.Count == 2 && analysed.All(asset => asset.DuplicateClusterId is not null)); wait++)
        {
            await Task.Delay(200);
            analysed = await assets.GetByIdsAsync(ids);
        }

        Assert.All(analysed, asset => Assert.NotNull(asset.SharpnessScore));
        Assert.Single(analysed.Select(asset => asset.DuplicateClusterId).Distinct());
        Assert.NotNull(analysed[0].DuplicateClusterId);
        Assert.False(await standIn.Get<AnalysisEntitlement>().AllowsModelAnalysisAsync());
        Assert.All(analysed, asset => Assert.DoesNotContain(asset.Analyses,
            record => record.Kind is AssetAnalysisKind.Subject or AssetAnalysisKind.Objects));
    }
}
