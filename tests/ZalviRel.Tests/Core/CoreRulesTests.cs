using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Lifecycle;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Tests.Core;

public class CoreRulesTests
{
    [Theory]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/api/system-info")]
    [InlineData("https://server.example/base/", "https://server.example/base/api/system-info")]
    [InlineData("server:8080", "https://server:8080/api/system-info")]
    public void ServerAddressIsBuiltUnderTheBaseUrl(string baseUrl, string expected) =>
        Assert.Equal(expected, ServerConnectionDefaults.TryBuildSystemInfoUri(baseUrl)?.AbsoluteUri);

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("ftp://server/")]
    public void UnusableServerAddressGivesNoUri(string? baseUrl) =>
        Assert.Null(ServerConnectionDefaults.TryBuildSystemInfoUri(baseUrl));

    [Fact]
    public void ShootingMovesOnlyAlongItsLifecycle()
    {
        var shooting = new Shooting { Title = "Wedding", State = ShootingState.Ingested };

        ShootingLifecycle.MoveTo(shooting, ShootingState.Editing);
        ShootingLifecycle.MoveTo(shooting, ShootingState.Done);
        ShootingLifecycle.MoveTo(shooting, ShootingState.Archived);
        Assert.Equal(ShootingState.Archived, shooting.State);

        var refused = Assert.Throws<InvalidShootingStateTransitionException>(
            () => ShootingLifecycle.MoveTo(shooting, ShootingState.Editing));
        Assert.Equal((ShootingState.Archived, ShootingState.Editing), (refused.From, refused.To));
        Assert.Equal(ShootingState.Archived, shooting.State);
        Assert.False(ShootingLifecycle.CanTransition(ShootingState.Ingested, ShootingState.Done));
    }

    [Fact]
    public void SettingScopesKeepMachineKeysOnTheMachine()
    {
        Assert.Equal(SettingScope.Machine, SettingScopes.Of("ServerBaseUrl"));
        Assert.Equal(SettingScope.Server, SettingScopes.Of("S3SecretAccessKey"));
        Assert.Equal(SettingScope.Catalog, SettingScopes.Of("TrashRetentionDays"));
        // Unlisted keys, and keys differing in case, fall to the catalog.
        Assert.Equal(SettingScope.Catalog, SettingScopes.Of("serverbaseurl"));
        Assert.True(SettingScopes.NamesAPath("LibraryRoot"));
        Assert.False(SettingScopes.NamesAPath("LibraryRoots"));
    }

    [Fact]
    public void CatalogEventsRoundTripThroughTheirPayload()
    {
        Assert.True(CatalogEvent.TryParse(CatalogEvent.ForArea("host-1", CatalogArea.Clients), out var area));
        Assert.Equal(new CatalogEvent("host-1", CatalogEventKind.Area, CatalogArea.Clients, Guid.Empty), area);

        var id = Guid.NewGuid();
        Assert.True(CatalogEvent.TryParse(CatalogEvent.ForCollection("host-1", id), out var republished));
        Assert.Equal((CatalogEventKind.CollectionRepublished, id), (republished.Kind, republished.Id));
    }

    [Theory]
    [InlineData("")]
    [InlineData("|a|ClientList")]
    [InlineData("host|a|NoSuchArea")]
    [InlineData("host|c|not-a-guid")]
    [InlineData("host|x|ClientList")]
    public void MalformedCatalogEventsAreRejected(string payload)
    {
        Assert.False(CatalogEvent.TryParse(payload, out var parsed));
        Assert.Equal(default, parsed);
    }

    [Fact]
    public void LibraryFoldersFollowThePatternOrTheBuiltInLayout()
    {
        var client = new Client { Name = "Anna: Berg" };
        var shooting = new Shooting { Title = "Hochzeit", Client = client, ProductionDate = new DateTime(2026, 5, 1), Kind = ShootingKind.Video };

        Assert.Equal("Clients/Anna_ Berg/2026-05-01 Hochzeit (Video)", LibraryNaming.ShootingFolder(shooting, ""));
        Assert.Equal("Anna_ Berg/2026-05-01/Hochzeit (Video)", LibraryNaming.ShootingFolder(shooting, "{client}/{date}//{shooting}"));
        // A slash in a name stays inside its own folder level.
        var slashed = new Shooting { Title = "Tag 1/2", Client = new Client { Name = "Berg/Sohn" }, ProductionDate = new DateTime(2026, 5, 1) };
        Assert.Equal("Berg_Sohn/Tag 1_2", LibraryNaming.ShootingFolder(slashed, "{client}/{shooting}"));
        Assert.Equal("IMG_1 - 2026-05-01.CR3",
            LibraryNaming.ExpandFileName("{original} - {date}", "IMG_1.CR3", new DateTime(2026, 5, 1), null, null, "abc"));
        Assert.Equal("a (3).jpg", LibraryPathBuilder.MakeUniqueFileName("a.jpg", name => name is "a.jpg" or "a (2).jpg"));
    }

    [Fact]
    public void ServerUpdateEndsInAHealthyOrFailedPhase()
    {
        Assert.False(new ServerUpdateStatus(ServerUpdatePhase.Pulling).IsTerminal);
        Assert.True(new ServerUpdateStatus(ServerUpdatePhase.Healthy).IsTerminal);
        Assert.True(new ServerUpdateStatus(ServerUpdatePhase.RolledBack).WentWrong);
        Assert.False(new ServerUpdateStatus(ServerUpdatePhase.Idle).WentWrong);
    }
}
