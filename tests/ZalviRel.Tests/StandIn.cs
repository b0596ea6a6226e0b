using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalviRel.Core.Configuration;
using ZalviRel.Desktop;
using ZalviRel.Desktop.Auth;
using ZalviRel.StandIn;

namespace ZalviRel.Tests;

/// <summary>The stand-in server in process on a free loopback port, and the program's own
/// composition pointed at it, signed in as the stand-in's administrator.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string Administrator = "admin@zalvirel.local";
    public const string Password = "admin-standin";

    public WebApplication Server { get; private set; } = null!;
    public string BaseUrl { get; private set; } = null!;
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("zalvirel-tests-").FullName;
    public IConfiguration Configuration { get; private set; } = null!;
    public ServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable(AppDirectories.DataDirectoryVariable, DataDirectory);
        // The media caches live under the user's data folder; the tests keep theirs apart.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataDirectory, "user"));
        Server = StandInServer.Create(["--urls", "http://127.0.0.1:0", "--Storage:Folder", Path.Combine(DataDirectory, "bucket")]);
        await Server.StartAsync();
        BaseUrl = Server.Urls.First();
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:BaseUrl"] = BaseUrl,
            ["Server:ApiToken"] = "zalvirel-standin-server-token",
            ["Supabase:Url"] = BaseUrl,
            ["Supabase:PublishableKey"] = "sb_publishable_zalvirel_standin",
            ["GoogleDrive:AuthorizationEndpoint"] = BaseUrl + "/google/auth",
            ["GoogleDrive:TokenEndpoint"] = BaseUrl + "/google/token",
            ["GoogleDrive:ApiBaseUrl"] = BaseUrl + "/google/drive/v3/",
            ["GoogleDrive:ResumableUploadUrl"] = BaseUrl + "/google/upload/drive/v3/files?uploadType=resumable",
        }).Build();
        Services = new ServiceCollection().AddDesktop(Configuration).BuildServiceProvider();
        Assert.Equal(DesktopSignInError.None, await Get<DesktopAuthenticationStateProvider>().SignInAsync(Administrator, Password));
    }

    /// <summary>A service from a new scope, as a window would get it.</summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task DisposeAsync()
    {
        await Services.DisposeAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
    }
}

[CollectionDefinition(nameof(StandIn))]
public sealed class StandInCollection : ICollectionFixture<StandIn>;
