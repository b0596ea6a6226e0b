using System.Diagnostics;
using Bunit;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Pages.Editing;
using static ZalviRel.Tests.UI.Screens;

namespace ZalviRel.Tests.UI;

/// <summary>The shooting detail as the shooting list's link opens it.</summary>
[Collection(nameof(StandIn))]
public sealed class ShootingDetailTests(StandIn standIn)
{
    /// <summary>A shooting with one photo in the library, shown by its detail page.</summary>
    private async Task<(Shooting Shooting, IRenderedComponent<ShootingDetail> Detail)> ShownAsync(BunitContext window, string title)
    {
        var library = Path.Combine(standIn.DataDirectory, "detail-library");
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var shooting = new Shooting { Title = title, ProductionDate = new DateTime(2026, 7, 1) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(library, title)).FullName, "photo.jpg");
        await File.WriteAllTextAsync(file, title);
        await standIn.Get<IAssetRepository>().AddAsync(new Asset
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file),
            FileName = "photo", FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = $"{title}/photo.jpg"
        });
        var detail = window.Render<ShootingDetail>(parameters => parameters.Add(page => page.Id, shooting.Id));
        detail.WaitForAssertion(() => Assert.Equal(title, detail.Find("h1").TextContent), Wait);
        return (shooting, detail);
    }

    [Fact]
    public async Task TheShootingsDataIsEditedAndSavedOnItsDetail()
    {
        await using var window = Window(standIn.Configuration);
        var (shooting, detail) = await ShownAsync(window, "sommerfest");

        await Button(detail, "Edit").ClickAsync(new());
        await detail.Find("#shooting-title").ChangeAsync(new() { Value = "Sommerfest am See" });
        await Button(detail, "Save").ClickAsync(new());

        detail.WaitForAssertion(() => Assert.Equal("Sommerfest am See", detail.Find("h1").TextContent), Wait);
        Assert.Equal("Sommerfest am See", (await standIn.Get<IShootingRepository>().GetByIdAsync(shooting.Id))!.Title);
    }

    [Fact]
    public async Task TheCopyRowsArchiveTheFilesToADriveAndThenNameItAsWhereTheyAre()
    {
        var drive = Directory.CreateTempSubdirectory("zalvirel-detail-drive-").FullName;
        Run("mount", "-t", "tmpfs", "-o", "size=2g", "tmpfs", drive);
        try
        {
            var target = await standIn.Get<IArchiveDriveScanner>().RegisterAsync(drive);
            await standIn.Get<IArchiveTargetRepository>().UpsertAsync(new ArchiveTarget { Id = target.TargetId, Name = "Archiv 7" });
            await using var window = Window(standIn.Configuration);
            var (_, detail) = await ShownAsync(window, "hochzeit");
            Assert.DoesNotContain("Archiv 7", detail.Markup);

            await Button(detail, "Back up to a drive").ClickAsync(new());
            // Another drive connected meanwhile asks which one.
            if (detail.FindAll("select").FirstOrDefault() is { } picker)
            {
                await picker.ChangeAsync(new() { Value = picker.Children.First(option => option.TextContent == "Archiv 7").GetAttribute("value") });
                await Button(detail, "Back up to a drive").ClickAsync(new());
            }

            detail.WaitForAssertion(() => Assert.Contains("all 1 files", detail.Markup), Wait);
            Assert.StartsWith("Archiv 7", detail.FindAll("dt").Single(term => term.TextContent == "Files on").NextElementSibling!.TextContent);
            Assert.Equal("hochzeit", File.ReadAllText(Directory.EnumerateFiles(drive, "photo.jpg", SearchOption.AllDirectories).Single()));
        }
        finally
        {
            Run("umount", drive);
        }
    }

    private static void Run(string program, params string[] arguments)
    {
        using var process = Process.Start(program, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
