namespace ZalviRel.Storage.GoogleDrive;

/// <summary>The one HttpClient that every Google call shares, for the life of the program.</summary>
public sealed class GoogleDriveHttpClient : IDisposable
{
    public HttpClient Client { get; } = new();

    public void Dispose() => Client.Dispose();
}
