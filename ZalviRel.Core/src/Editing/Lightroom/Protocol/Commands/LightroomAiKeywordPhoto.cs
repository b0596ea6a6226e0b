namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

/// <summary>One photo and the keywords the AI assigned it.</summary>
/// <remarks>
/// <para>
/// Keyword paths, not ids: the bridge and the plug-in share no number-space — another
/// catalog reuses them. Any command of the editing contract whose keyword travels with it
/// travels as a path.
/// </para>
/// <para>
/// The path's root is owned by the plug-in, which creates it — <see cref="LightroomBridgeProtocol.AiKeywordParent"/>. A keyword
/// the user deleted in Lightroom in the meantime is handled by the plug-in, not by a
/// mirror here: this host never asks what Lightroom holds.
/// </para>
/// </remarks>
public sealed record LightroomAiKeywordPhoto(Guid AssetId, IReadOnlyList<string> Keywords);
