using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Core.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Pages.Setup;
using static ZalviRel.Tests.UI.Screens;

namespace ZalviRel.Tests.UI;

/// <summary>The library settings as the settings sections open them.</summary>
[Collection(nameof(StandIn))]
public sealed class SettingsLibraryTests(StandIn standIn)
{
    [Fact]
    public async Task AnAddedExtraLibraryFolderJoinsTheStoredOnes()
    {
        var stored = Directory.CreateDirectory(Path.Combine(standIn.DataDirectory, "extra-stored")).FullName;
        var added = Directory.CreateDirectory(Path.Combine(standIn.DataDirectory, "extra-added")).FullName;
        await using var window = Window(standIn.Configuration);
        var settings = window.Services.GetRequiredService<ISettingsRepository>();
        await settings.SetValueAsync("LibraryRoots", stored);
        var page = window.Render<SettingsLibrary>();
        page.WaitForAssertion(() => Assert.Contains(stored, page.Find(".root-list").TextContent), Wait);

        await page.Find("#extra-library-root").ChangeAsync(new() { Value = added });
        await Button(page, "Add").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".root-path").Count), Wait);
        Assert.Equal([stored, added], IngestDefaults.ParseLibraryRoots(await settings.GetValueAsync("LibraryRoots")));
        await settings.SetValueAsync("LibraryRoots", string.Empty);
    }
}
