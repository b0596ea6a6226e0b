/*
 * Holds an HttpClient under its own type, by which the container registers and resolves it.
 */
using System.Net.Http;

namespace ZalviRel.Diagnostics.SelfTests;

public sealed class SelfTestHttpClient
{
    public SelfTestHttpClient(HttpClient client)
    {
        Client = client;
    }

    public HttpClient Client { get; }
}
