using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Velopack;
using ZalviRel.Desktop;
using ZalviRel.Desktop.Components;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI;
using ZalviRel.UI.Pages;

namespace ZalviRel.Tests.Desktop;

[Collection(nameof(StandIn))]
public class StartTests(StandIn standIn)
{
    [Fact]
    public async Task EveryServiceAndEveryInjectionOfThePagesResolves()
    {
        // As at the program's start: the update service needs Velopack set up first.
        VelopackApp.Build().Run();
        var services = new ServiceCollection().AddDesktop(standIn.Configuration);
        // The test context stands in for the window's navigation and script bridge.
        await using var window = new BunitContext();
        window.Services.AddDesktop(standIn.Configuration);
        foreach (var descriptor in services.Where(descriptor => !descriptor.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(window.Services.GetService(descriptor.ServiceType));
        }

        var components = typeof(App).Assembly.GetTypes().Concat(typeof(LoginView).Assembly.GetTypes())
            .Where(type => typeof(IComponent).IsAssignableFrom(type) && !type.IsAbstract);
        var injected = components
            .SelectMany(type => type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(property => property.IsDefined(typeof(InjectAttribute)))
            .Select(property => property.PropertyType)
            .Distinct();
        Assert.All(injected, type => Assert.NotNull(window.Services.GetService(type)));
    }

    [Fact]
    public async Task TheDashboardShowsTheCountsOfTheCatalog()
    {
        var clients = await standIn.Get<IClientRepository>().CountAsync();
        var shootings = await standIn.Get<IShootingRepository>().CountAsync();
        await using var context = new BunitContext();
        context.Services.AddDesktop(standIn.Configuration);

        var home = context.Render<Home>();

        home.WaitForAssertion(() =>
        {
            var values = home.FindAll(".stat-value").Select(element => element.TextContent).ToList();
            Assert.Equal(clients.ToString(), values[0]);
            Assert.Equal(shootings.ToString(), values[2]);
        }, TimeSpan.FromSeconds(10));
    }
}
