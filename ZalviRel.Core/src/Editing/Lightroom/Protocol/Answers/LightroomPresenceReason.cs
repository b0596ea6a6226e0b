using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

/// <summary>
/// Why the Lightroom plugin sent a presence message.
/// </summary>
public enum LightroomPresenceReason
{
    /// <summary>The open catalog changed: switched, closed, or after an ingest.</summary>
    Change,

    /// <summary>A Lightroom process started.</summary>
    Connect,

    /// <summary>Lightroom is shutting down.</summary>
    Closing
}
