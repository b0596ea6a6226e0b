using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Exceptions;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.CatalogClient.Services;
using ZalviRel.Desktop.Auth;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Services.Platform;

namespace ZalviRel.Tests.Catalog;

[Collection(nameof(StandIn))]
public class CatalogClientTests(StandIn standIn)
{
    [Fact]
    public async Task SignInKeepsTheSessionAndAWrongPasswordIsRefused()
    {
        var session = await standIn.Get<ISessionStore>().ReadAsync();
        Assert.Equal(StandIn.Administrator, session!.Email);
        Assert.NotEmpty(session.AccessToken);

        var authentication = standIn.Get<DesktopAuthenticationStateProvider>();
        Assert.Equal(DesktopSignInError.InvalidCredentials, await authentication.SignInAsync(StandIn.Administrator, "wrong"));
        var state = await authentication.GetAuthenticationStateAsync();
        Assert.True(state.User.IsInRole("Admin"));
    }

    [Fact]
    public async Task ClientsProjectsAndShootingsAreWrittenDeletedAndRestored()
    {
        var clients = standIn.Get<IClientRepository>();
        var client = new Client { Name = "Berg " + Guid.NewGuid() };
        await clients.AddAsync(client);
        client.Email = "anna@example.org";
        await clients.UpdateAsync(client);
        Assert.Equal("anna@example.org", (await clients.GetByIdAsync(client.Id))!.Email);

        var project = new Project { Title = "Wedding", ClientId = client.Id };
        await standIn.Get<IProjectRepository>().AddAsync(project);
        var shootings = standIn.Get<IShootingRepository>();
        var shooting = new Shooting { Title = "Ceremony", ProjectId = project.Id, ClientId = client.Id, State = ShootingState.Editing };
        await shootings.AddAsync(shooting);
        Assert.Contains(await shootings.QueryAsync(projectId: project.Id), found => found.Id == shooting.Id);

        await clients.DeleteAsync(client.Id);
        Assert.DoesNotContain(await clients.GetAllAsync(), found => found.Id == client.Id);
        Assert.Contains(await clients.GetDeletedAsync(), found => found.Id == client.Id);
        await clients.RestoreAsync(client.Id);
        Assert.Contains(await clients.GetAllAsync(), found => found.Id == client.Id);
        Assert.Equal(ShootingState.Editing, (await shootings.GetByIdAsync(shooting.Id))!.State);
    }

    [Fact]
    public async Task AStaleWriteSurfacesAsAConcurrencyConflict()
    {
        var clients = standIn.Get<IClientRepository>();
        var client = new Client { Name = "Nord" };
        await clients.AddAsync(client);
        var stale = (await clients.GetByIdAsync(client.Id))!;

        client.Notes = "first";
        await clients.UpdateAsync(client);
        stale.Notes = "second";
        await Assert.ThrowsAsync<ConcurrencyConflictException>(() => clients.UpdateAsync(stale));
    }

    [Fact]
    public async Task TheLicenceReadComesBackEmpty() =>
        Assert.Null(await standIn.Get<ILicenceProvider>().GetAsync());

    [Fact]
    public async Task AChangeMadeElsewhereReachesTheNotifier()
    {
        standIn.Services.GetRequiredService<CatalogEventReceiver>().Start();
        // Connecting announces every area once; what follows is the server's own event.
        await Task.Delay(1500);
        var changed = new TaskCompletionSource();
        standIn.Services.GetRequiredService<ICatalogNotifier>().Changed += area =>
        {
            if (area == CatalogArea.Projects) changed.TrySetResult();
        };

        using var other = new HttpClient { BaseAddress = new Uri(standIn.BaseUrl) };
        other.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "zalvirel-standin-server-token");
        (await other.PostAsJsonAsync("api/catalog/projects", new { title = "From another machine" })).EnsureSuccessStatusCode();

        await changed.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
