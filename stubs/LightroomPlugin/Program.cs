// Stands in for Lightroom Classic with the ZalviRel plug-in inside it, which cannot be had here.
//   dotnet run --project stubs/LightroomPlugin -- [--catalog PATH] [--lock] [--endpoint PATH]
//                                                [--end-editing SHOOTING-ID --owner OWNER-ID]
// It reads the endpoint file the program writes, says hello, polls for commands and answers them
// until a quit command comes or it is stopped; --end-editing posts that action once and ends.
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.StandIn.Lightroom;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;

var endpointPath = Option("--endpoint", LightroomBridgeEndpoint.DefaultPath);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, cancel) => { cancel.Cancel = true; stop.Cancel(); };

while (!stop.IsCancellationRequested)
{
    if (LightroomBridgeEndpoint.TryRead(endpointPath) is not { } endpoint)
    {
        Console.WriteLine($"Waiting for the program's bridge ({endpointPath}).");
        await Task.Delay(TimeSpan.FromSeconds(3), stop.Token).ContinueWith(_ => { });
        continue;
    }

    using var lightroom = new StandInLightroom(endpoint, Option("--catalog", string.Empty), args.Contains("--lock"));
    try
    {
        if (args.Contains("--end-editing"))
        {
            var status = await lightroom.EndEditingAsync(Guid.Parse(Option("--end-editing", "")), Guid.Parse(Option("--owner", Guid.Empty.ToString())), stop.Token);
            Console.WriteLine($"End editing: {(int)status} {status}.");
            return;
        }

        if (!await lightroom.HelloAsync(stop.Token))
        {
            Console.WriteLine("The program refused the hello; the endpoint file is stale.");
            await Task.Delay(TimeSpan.FromSeconds(3), stop.Token).ContinueWith(_ => { });
            continue;
        }

        Console.WriteLine($"Connected to the program on port {endpoint.Port}, catalog '{lightroom.CatalogPath}'.");
        if (lightroom.CatalogPath.Length > 0)
            await lightroom.ReportPresenceAsync(LightroomPresenceReason.Connect, stop.Token);
        while (!lightroom.Quit && !stop.IsCancellationRequested)
        {
            if (await lightroom.HandleNextAsync(TimeSpan.FromSeconds(25), stop.Token) is { } name)
                Console.WriteLine($"Answered '{name}'; catalog '{lightroom.CatalogPath}'.");
        }

        if (lightroom.Quit)
        {
            Console.WriteLine("Quit.");
            return;
        }
    }
    catch (HttpRequestException exception)
    {
        Console.WriteLine($"The program is not reachable ({exception.Message}); trying again.");
        await Task.Delay(TimeSpan.FromSeconds(3), stop.Token).ContinueWith(_ => { });
    }
    catch (OperationCanceledException) when (stop.IsCancellationRequested)
    {
    }
}
