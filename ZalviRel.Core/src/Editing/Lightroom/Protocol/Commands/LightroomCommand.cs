/*
 * Generic command envelope pairing an Id and Name with an unparsed JSON payload.
 */
using System;
using System.Text.Json;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomCommand(
    Guid Id,
    string Name,
    JsonElement Payload);
