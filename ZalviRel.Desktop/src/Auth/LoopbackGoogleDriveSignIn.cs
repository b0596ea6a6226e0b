using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalviRel.UI.Services.Platform;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Desktop.Auth;

/// <summary>
/// Signs the studio into Google Drive in the browser, and brings the reply back to the desktop itself.
///
/// The app has no web adress: its page is served to the window directly, with nothing answering
/// on any port. Google returns a sign-in to "http://127.0.0.1:&lt;port&gt;/", so this one listens on
/// the adress of this machine, hands that adress to Google, and reads the reply from its socket.
/// The page that comes back is answered with a screen that says the sign-in is done; from then on
/// nothing of the port exists. The code exchange itself stays in the app.
/// </summary>
public sealed partial class LoopbackGoogleDriveSignIn : IGoogleDriveSignIn
{
    /// <summary>How long to wait for the reply before the sign-in is taken to have failed.</summary>
    private static readonly TimeSpan RedirectTimeout = TimeSpan.FromMinutes(5);

    private IServiceScopeFactory scopeFactory;
    private GoogleDriveEndpoints endpoints;
    private ILogger<LoopbackGoogleDriveSignIn> logger;

    public LoopbackGoogleDriveSignIn(IServiceScopeFactory scopes, GoogleDriveEndpoints endpoints,
        ILogger<LoopbackGoogleDriveSignIn> logger)
    {
        this.scopeFactory = scopes;
        this.endpoints = endpoints;
        this.logger = logger;
    }

    /// <summary>True: there is a machine here to receive it, on its own adress.</summary>
    public bool IsSupported => true;

    public async Task<GoogleDriveCheck> SignInAsync(CancellationToken cancellationToken = default)
    {
        using var scope = this.scopeFactory.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IGoogleDriveStorage>();

        // The client belongs to the installation: the app carries no key of its own. Its ID is
        // enough here, as on the settings screen: the secret may be held by the server alone.
        var settings = await storage.GetSettingsAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(settings.ClientId))
        {
            return new GoogleDriveCheck(false, null);
        }

        // The verifier stays here and goes to the exchange; Google only ever sees its challenge.
        var verifier = GoogleDriveAuthorization.CreateCodeVerifier();
        var state = GoogleDriveAuthorization.CreateState();

        // Port 0 lets the system pick a free port, so two sign-ins never ask for the same one.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The redirect adress carries the port actually bound, and the exchange must send the
            // very same adress.
            var redirectUri = GoogleDriveAuthorization.RedirectUri(((IPEndPoint)listener.LocalEndpoint).Port);
            OpenBrowser(GoogleDriveAuthorization.BuildAuthorizationUrl(
                settings.ClientId, redirectUri, GoogleDriveAuthorization.CreateCodeChallenge(verifier), state,
                this.endpoints.AuthorizationEndpoint));

            // Linked so that the caller's cancel and the five-minute limit both stop the wait.
            using var waitCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            waitCancel.CancelAfter(RedirectTimeout);

            // Only the first connection is read; anything arriving after it finds the port closed.
            var (code, returnedState, failure) =
                await AwaitRedirectAsync(listener, waitCancel.Token);

            if (failure != null)
            {
                return new GoogleDriveCheck(false, failure);
            }
            // The same adress can be reached by any local process; only a reply to this
            // very sign-in is taken for the client's.
            if (!string.Equals(returnedState, state, StringComparison.Ordinal))
            {
                return new GoogleDriveCheck(false, "The reply from Google did not match this sign-in.");
            }
            // Checked after the state, so a stray reply is reported as a mismatch rather than as a
            // missing code.
            if (code == null)
            {
                return new GoogleDriveCheck(false, "Google returned no authorization code.");
            }

            // The caller's token is used here, not the wait's, so the time limit covers only the
            // wait for the browser.
            return await storage.ExchangeCodeAsync(code, verifier, redirectUri, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the time limit lands here; a cancel from the caller is passed on as it is.
            return new GoogleDriveCheck(false, "The sign-in timed out.");
        }
        catch (Exception exception) when (exception is SocketException or IOException)
        {
            return new GoogleDriveCheck(false, exception.Message);
        }
        finally
        {
            // Stopped on every path, including a failed exchange, so the port never outlives the
            // attempt.
            listener.Stop();
        }
    }

    /// <summary>
    /// Accepts the browser's GET, lifts the reply out of its request line, and answers with a
    /// screen that covers its own tab. A request without a query is read as an empty reply.
    /// </summary>
    private static async Task<GoogleDriveRedirect>
        AwaitRedirectAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        using var client = await listener.AcceptTcpClientAsync(cancellationToken);
        await using var stream = client.GetStream();

        // One read is taken as the whole request line; a line longer than this buffer, or split
        // across reads, is cut short.
        var buffer = new byte[8192];
        var read = await stream.ReadAsync(buffer, cancellationToken);

        var requestLine = Encoding.ASCII.GetString(buffer, 0, read)
            .Split("\r\n")[0].Split(' ');
        // For "GET /?code=x&state=y HTTP/1.1" the query becomes "code=x&state=y".
        var question = requestLine.Length > 1
            ? requestLine[1].IndexOf('?', StringComparison.Ordinal)
            : -1;
        var query = question >= 0
            ? requestLine[1][(question + 1)..]
            : string.Empty;

        // The browser is answered before the reply is read, so the tab shows the page even when
        // the reply is a refusal.
        await RespondAsync(stream, cancellationToken);
        return GoogleDriveAuthorization.ReadRedirect(query);
    }

    private static async Task RespondAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var page = Encoding.UTF8.GetBytes("""
            <!doctype html>
            <html lang="de">
            <head><meta charset="utf-8"><title>ingest.studio</title></head>
            <body style="font-family: system-ui, sans-serif; text-align: center; padding: 4rem 1rem;">
            <h1 style="font-size: 1.25rem;">Google-Konto verbunden</h1>
            <p>Sie k&ouml;nnen dieses Fenster schlie&szlig;en und zu ingest.studio zur&uuml;ckkehren.</p>
            </body>
            </html>
            """);
        // Content-Length counts the UTF-8 bytes of the page, not its characters; Connection: close
        // tells the browser nothing more follows.
        var head = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n"));

        await stream.WriteAsync(head, cancellationToken);
        await stream.WriteAsync(page, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Puts the link on the machine's default browser. Only the studio's own Google adress is
    /// ever opened here. The link is logged as well, so that where no browser opens it can be
    /// opened by hand while the sign-in waits.
    /// </summary>
    private void OpenBrowser(string url)
    {
        LogConsentPage(url);
        try
        {
            // UseShellExecute hands the link to the default browser; the returned process is
            // disposed at once and never waited on.
            using var started = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception exception)
        {
            LogNoBrowser(exception);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Google's consent page for the Drive sign-in: {Url}")]
    private partial void LogConsentPage(string url);

    [LoggerMessage(Level = LogLevel.Warning, Message = "No browser could be opened; the sign-in waits for the consent page to be opened by hand.")]
    private partial void LogNoBrowser(Exception exception);
}
