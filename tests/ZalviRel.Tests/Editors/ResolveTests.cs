using System.Diagnostics;
using Bunit;
using System.Text.Json;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Marks;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Editing.Resolve;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Tests.UI;
using ZalviRel.UI.Pages.Editing;
using ZalviRel.UI.Pages.Setup;

namespace ZalviRel.Tests.Editors;

/// <summary>The Resolve half against the Resolve stand-in (stubs/Resolve), whose process runs for each test.</summary>
[Collection(nameof(StandIn))]
public sealed class ResolveTests(StandIn standIn) : IDisposable
{
    private static readonly string StandInFolder = Path.Combine(RepositoryRoot(), "stubs", "Resolve");
    private readonly Process resolve = StartResolve();

    private string Library => Path.Combine(standIn.DataDirectory, "resolve-library");

    /// <summary>A video shooting with one clip, opened in Resolve unless said otherwise.</summary>
    private async Task<(Shooting Shooting, Video Clip, DaVinciResolveOpenResult Opened)> OpenedAsync(string folder, bool open = true)
    {
        var settings = standIn.Get<ISettingsRepository>();
        await settings.SetValueAsync("LibraryRoot", Library);
        await settings.SetValueAsync(ResolveDefaults.ScriptingApiPathSettingKey, Path.Combine(StandInFolder, "Modules"));
        var shooting = new Shooting { Title = folder, Kind = ShootingKind.Video, ProductionDate = new DateTime(2026, 5, 9) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        var file = Path.Combine(Library, folder, "A001.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Run("ffmpeg", "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=160x120:rate=24", "-pix_fmt", "yuv420p", file);
        var clip = new Video
        {
            ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file),
            FileName = "A001", FileExtension = ".mp4", ShootingId = shooting.Id, RelativePath = $"{folder}/A001.mp4",
        };
        await standIn.Get<IAssetRepository>().AddAsync(clip);
        return (shooting, clip, open ? await standIn.Get<IDaVinciResolveEditingService>().OpenAsync(shooting.Id, true) : null!);
    }

    [Fact]
    public async Task TheResolveCardOpensTheShootingInResolveAndPlacesARenderOrderTheStandInRenders()
    {
        var (shooting, _, _) = await OpenedAsync("vorfuehrung", open: false);
        await standIn.Get<IHostInventoryRepository>().SetPresenceAsync(HostIdentity.Id, HostIdentity.Name, shooting.Id);
        await standIn.Get<IHostInventoryRepository>().TouchHostAsync(HostIdentity.Id, HostIdentity.Name, canRender: true);
        await using var window = Screens.Window(standIn.Configuration);
        var detail = window.Render<ShootingDetail>(parameters => parameters.Add(page => page.Id, shooting.Id));

        await Screens.Button(detail, "Open in Resolve").ClickAsync(new());
        Assert.True(File.Exists(Path.Combine(StandInData, "Projects", "vorfuehrung.json")));
        Python("pool.CreateTimelineFromClips('Main', pool.GetRootFolder().GetSubFolderList()[0].GetClipList())");
        await Screens.Button(detail, "Render").ClickAsync(new());
        await Screens.Button(detail, "Start render").ClickAsync(new());
        var handler = window.Services.GetServices<IHostWorkHandler>().Single(handler => handler.Kind == HostWorkKind.Render);
        Assert.True(await handler.RunAsync(shooting.Id));

        detail.WaitForAssertion(() => Assert.Contains("Done", detail.Find(".render-order").TextContent), Screens.Wait);
        await Screens.Button(detail, "End editing").ClickAsync(new());
        Assert.Null((await standIn.Get<IShootingRepository>().GetByIdAsync(shooting.Id))!.EditingLockOwner);
    }

    [Fact]
    public async Task TheApplicationsSettingsDetectTheResolveStandIn()
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync(ResolveDefaults.ScriptingApiPathSettingKey, Path.Combine(StandInFolder, "Modules"));
        await using var window = Screens.Window(standIn.Configuration);
        var settings = window.Render<SettingsApplications>();

        await Screens.Button(settings, "Detect").ClickAsync(new());

        settings.WaitForAssertion(() => Assert.Contains("Connected", settings.Find("[data-resolve-setup]").TextContent), Screens.Wait);
    }

    [Fact]
    public async Task AShootingOpenedInResolveGetsItsProjectWithItsClipInTheFootageBin()
    {
        var (_, _, opened) = await OpenedAsync("drehtag");

        Assert.Equal((DaVinciResolveOpenStatus.Opened, "drehtag", 1), (opened.Status, opened.ProjectName, opened.ImportedClipCount));
        using var project = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(StandInData, "Projects", "drehtag.json")));
        var footage = project.RootElement.GetProperty("pool").GetProperty("folders").EnumerateArray().Single();
        Assert.Equal("Footage", footage.GetProperty("name").GetString());
        Assert.Equal(Path.Combine(Library, "drehtag", "A001.mp4"), footage.GetProperty("clips")[0].GetProperty("path").GetString());
        Assert.True(File.Exists(Path.Combine(Library, "drehtag", "Resolve", "drehtag.drp")));
    }

    [Fact]
    public async Task WithoutResolveRunningTheOpenSaysSoAndMakesNoProject()
    {
        resolve.Kill();
        resolve.WaitForExit();

        var (_, _, opened) = await OpenedAsync("ruhetag");

        Assert.Equal(DaVinciResolveOpenStatus.NotRunning, opened.Status);
        Assert.False(File.Exists(Path.Combine(StandInData, "Projects", "ruhetag.json")));
    }

    [Fact]
    public async Task MarksSetInResolveAreReadIntoTheCatalog()
    {
        var (shooting, clip, _) = await OpenedAsync("sichtung");
        Python("clip = pool.GetRootFolder().GetSubFolderList()[0].GetClipList()[0]\n"
            + "clip.SetMetadata({'Rating': '4', 'Good Take': '1', 'Keywords': 'Ufer'})");

        var marks = await standIn.Get<IDaVinciResolveEditingService>().SyncMarksAsync(shooting.Id);

        Assert.Equal(ResolveMarksStatus.Synced, marks.Status);
        var read = (await standIn.Get<IAssetRepository>().GetByIdAsync(clip.Id))!;
        Assert.Equal((4, EditorPick.Picked), (read.Rating, read.EditorPick));
    }

    [Fact]
    public async Task ARenderOrderIsRenderedByResolveAndItsFileTurnsUpInTheRenderFolder()
    {
        var (shooting, _, _) = await OpenedAsync("schnitt");
        // The shooting was imported on this device, as ingest notes.
        await standIn.Get<IHostInventoryRepository>().SetPresenceAsync(HostIdentity.Id, HostIdentity.Name, shooting.Id);
        Python("pool.CreateTimelineFromClips('Main', pool.GetRootFolder().GetSubFolderList()[0].GetClipList())");
        var editing = standIn.Get<IDaVinciResolveEditingService>();
        var renderFolder = (await editing.LocateProjectAsync(shooting.Id)).RenderFolder;
        Directory.CreateDirectory(renderFolder);
        var picked = new TaskCompletionSource();
        using var watch = await editing.WatchRendersAsync(shooting.Id, () => picked.TrySetResult());
        var ordered = await standIn.Get<IResolveRenders>().OrderAsync(shooting.Id,
            new ResolveRenderChoice("Main", "H.264 Master", null, null, HostIdentity.Id, HostIdentity.Name));

        var handler = standIn.Services.GetServices<IHostWorkHandler>().Single(handler => handler.Kind == HostWorkKind.Render);
        Assert.True(await handler.RunAsync(shooting.Id));

        var order = (await standIn.Get<IRenderOrderRepository>().GetAsync(ordered.Order!.Id))!;
        Assert.Equal((RenderOrderStatus.Done, null), (order.Status, order.ErrorCode));
        Assert.True(File.Exists(Path.Combine(renderFolder, order.OutputFileName!)));
        await picked.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task EndingTheEditingBacksUpTheProjectAndLiftsTheLockButLeavesAnotherSeatsLockBe()
    {
        var (shooting, _, _) = await OpenedAsync("abnahme");
        var shootings = standIn.Get<IShootingRepository>();
        var owner = Guid.NewGuid();
        Assert.True(await shootings.TryAcquireEditingLockAsync(shooting.Id, owner, "Lena", false, HostIdentity.Id));
        var ending = standIn.Get<IEditingEndService>();

        Assert.Equal(EditingEndStatus.LockedByOther, (await ending.EndEditingAsync(shooting.Id, Guid.NewGuid())).Status);
        var ended = await ending.EndEditingAsync(shooting.Id, owner);

        Assert.Equal((EditingEndStatus.Ended, true), (ended.Status, ended.ProjectBackedUp));
        Assert.Null((await shootings.GetByIdAsync(shooting.Id))!.EditingLockOwner);
        Assert.Equal(EditingEndStatus.NotEditing, (await ending.EndEditingAsync(shooting.Id, owner)).Status);
    }

    private static string StandInData => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "resolve-standin");

    /// <summary>The stand-in's process, once its scripting module can see it.</summary>
    private static Process StartResolve()
    {
        var pid = Path.Combine(Directory.CreateDirectory(StandInData).FullName, "resolve.pid");
        File.Delete(pid);
        var process = Process.Start(new ProcessStartInfo("python3", [Path.Combine(StandInFolder, "resolve")]) { RedirectStandardOutput = true })!;
        for (var wait = 0; !File.Exists(pid) && wait < 100; wait++)
            Thread.Sleep(50);
        return process;
    }

    /// <summary>Edits the open project as a person would in Resolve, through its scripting module.</summary>
    private static void Python(string lines)
    {
        var start = new ProcessStartInfo("python3", ["-c", "import DaVinciResolveScript\n"
            + "pool = DaVinciResolveScript.scriptapp('Resolve').GetProjectManager().GetCurrentProject().GetMediaPool()\n" + lines]);
        start.Environment["PYTHONPATH"] = Path.Combine(StandInFolder, "Modules");
        Run(start);
    }

    private static void Run(string program, params string[] arguments) => Run(new ProcessStartInfo(program, arguments));

    private static void Run(ProcessStartInfo start)
    {
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string RepositoryRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "ZalviRel.sln")))
            folder = Path.GetDirectoryName(folder)!;
        return folder;
    }

    public void Dispose()
    {
        resolve.Kill();
        resolve.WaitForExit();
        resolve.Dispose();
    }
}
