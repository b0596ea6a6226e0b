using System.Text.Json;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Interfaces.Editing;

namespace ZalviRel.Editors.Lightroom;

/// <summary>Sends Lightroom the command to open photos, waiting no longer than opening them takes.</summary>
internal static class LightroomOpen
{
  /// <summary>The answer to a command the bridge took, or that there was no taking it.</summary>
  internal readonly record struct Result(LightroomOpenAnswer? Answer, bool TimedOut);

  /// <summary>
  /// Sends the command, and gives up when Lightroom has not answered in the time it takes to open
  /// the pictures.
  /// </summary>
  internal static async Task<Result> SendAsync(ILightroomBridge bridge, LightroomOpenCommand command, int photoCount, CancellationToken cancellationToken)
  {
    try
    {
      // The linked source fires on either the caller's token or the timeout, and the two are told
      // apart in the catch below.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      // The timeout grows with the number of photos, as OpenTimeout works it out from photoCount.
      timeout.CancelAfter(LightroomEditingService.OpenTimeout(photoCount));
      var response = await bridge.SendAsync("open", command, timeout.Token);
      // The answer can be null when the response is the JSON null.
      var answer = JsonSerializer.Deserialize<LightroomOpenAnswer>(response, LightroomBridgeProtocol.Json);
      return new Result(answer, TimedOut: false);
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      return new Result(null, TimedOut: true);
    }
  }
}
