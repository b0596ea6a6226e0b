using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage.GoogleDrive;

namespace ZalviRel.Tests.Storage;

[Collection(nameof(StandIn))]
public class GoogleDriveTests(StandIn standIn)
{
    private const string ClientId = "zalvirel-desktop";

    /// <summary>The sign-in as the loopback sign-in runs it, with the test as the browser.</summary>
    private async Task<GoogleDriveCheck> ConnectAsync()
    {
        await standIn.Get<ISettingsRepository>().SetValueAsync("GoogleDriveClientId", ClientId);
        var verifier = GoogleDriveAuthorization.CreateCodeVerifier();
        var redirect = GoogleDriveAuthorization.RedirectUri(53682);
        var consent = GoogleDriveAuthorization.BuildAuthorizationUrl(ClientId, redirect,
            GoogleDriveAuthorization.CreateCodeChallenge(verifier), "sign-in", standIn.Get<GoogleDriveEndpoints>().AuthorizationEndpoint);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var reply = await browser.GetAsync(consent);
        var back = GoogleDriveAuthorization.ReadRedirect(reply.Headers.Location!.Query);
        Assert.Equal("sign-in", back.State);
        return await standIn.Get<IGoogleDriveStorage>().ExchangeCodeAsync(back.Code!, verifier, redirect);
    }

    [Fact]
    public async Task AShootingIsBackedUpToGoogleDriveAndASecondRunSendsNothingNew()
    {
        var library = Path.Combine(standIn.DataDirectory, "drive-library");
        await standIn.Get<ISettingsRepository>().SetValueAsync("LibraryRoot", library);
        var shooting = new Shooting { Title = "Taufe", ProductionDate = new DateTime(2026, 5, 10) };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);
        Directory.CreateDirectory(Path.Combine(library, "taufe"));
        var assets = new List<Asset>();
        foreach (var name in new[] { "kirche", "feier" })
        {
            var file = Path.Combine(library, "taufe", name + ".jpg");
            await File.WriteAllTextAsync(file, "the photo of the " + name);
            var asset = new Asset
            {
                ContentHash = await standIn.Get<IContentHasher>().ComputeHashAsync(file),
                FileName = name, FileExtension = ".jpg", ShootingId = shooting.Id, RelativePath = $"taufe/{name}.jpg"
            };
            await standIn.Get<IAssetRepository>().AddAsync(asset);
            assets.Add(asset);
        }

        var connected = await ConnectAsync();
        try
        {
            Assert.True(connected.Success, connected.Message);
            Assert.Equal("drive@zalvirel.local", connected.Account);
            var backup = standIn.Get<IGoogleDriveBackupService>();

            var first = await backup.BackupShootingAsync(shooting.Id, GoogleDriveBackupScope.Originals);
            var second = await backup.BackupShootingAsync(shooting.Id, GoogleDriveBackupScope.Originals);

            Assert.Equal((2, 0, 0), (first.Uploaded, first.Skipped, first.Failed.Count));
            Assert.Equal((0, 2, 0, 0L), (second.Uploaded, second.Skipped, second.Failed.Count, second.TransferredBytes));
            var drive = standIn.Get<IGoogleDriveStorage>();
            var held = await drive.ListByContentHashAsync(await drive.EnsureFolderAsync("2026-05-10 Taufe"));
            foreach (var asset in assets)
            {
                var copy = Path.Combine(standIn.DataDirectory, "drive-download", asset.FileName + ".jpg");
                await drive.DownloadFileAsync(held[asset.ContentHash].Id, copy);
                Assert.Equal(asset.ContentHash, await standIn.Get<IContentHasher>().ComputeHashAsync(copy));
            }
            Assert.Equal(2, (await standIn.Get<IAssetLocationRepository>().GetCopiesAsync(shooting.Id)).Count(copy => copy.Kind == AssetCopyKind.GoogleDrive));
        }
        finally
        {
            await standIn.Get<IGoogleDriveStorage>().DisconnectAsync();
            await standIn.Get<ISettingsRepository>().SetValueAsync("GoogleDriveClientId", string.Empty);
        }
    }

    [Fact]
    public async Task ABackupWithNoGoogleAccountConnectedSaysSo()
    {
        var shooting = new Shooting { Title = "Ohne Konto" };
        await standIn.Get<IShootingRepository>().AddAsync(shooting);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            standIn.Get<IGoogleDriveBackupService>().BackupShootingAsync(shooting.Id, GoogleDriveBackupScope.Originals));

        Assert.Equal("No Google account is connected.", failure.Message);
    }
}
