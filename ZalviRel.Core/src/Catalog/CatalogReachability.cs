using System.Net;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// Classifies an exception as "the catalog service itself is unreachable" versus
/// "the service answered, but with a real error" — the question every published-catalog
/// consumer needs when deciding between a degraded fallback and an actual failure.
/// </summary>
/// <remarks>
/// <para>
/// <b>What counts as unreachable:</b> a name-resolution, connect or TLS failure before any HTTP
/// status came back at all, a proxy tunnel failure, a gateway-layer 502/503/504, or a
/// cancellation (e.g. a timeout) that the caller's own token didn't trigger. Checks the
/// exception's type and error code, not its message text.
/// </para>
/// <para>
/// <b>What doesn't:</b> a real HTTP status from a service that's demonstrably up and
/// answering (404, 500, a client error, …) — that's the service rendering a verdict,
/// not the service being gone. Also: our own deliberate-shutdown cancellation (the
/// caller's <c>CancellationToken</c> was cancelled) is never a network outage.
/// </para>
/// </remarks>
public static class CatalogReachability {
    public static bool IsUnreachable(Exception exception, CancellationToken cancellationToken = default)
    {
        // Only an HttpRequestException gets the error-code and status checks; any other type falls
        // through to the cancellation test.
        if (exception is HttpRequestException http) {
            // Network-layer faults (no response at all).
            if (http.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError
                or HttpRequestError.ProxyTunnelError) {
                return true;
            }

            // Gateway-layer faults: a status code came back, but from a
            // proxy/load-balancer that had no real target to forward it to.
            if (http.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
                return true;

            // Any other status, or a request error not listed above, means the service answered
            // and this is a real failure.
            return false;
        }

        // A cancellation counts as an outage only when the caller's token was not cancelled, e.g.
        // a client timeout; with the default token every cancellation is treated as unreachable.
        return exception is OperationCanceledException && !cancellationToken.IsCancellationRequested;
    }
}
