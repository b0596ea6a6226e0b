using System;
using System.Linq;

namespace ZalviRel.Core.Storage.Transfer;

/// <summary>
/// One shooting a remote studio has received
/// </summary>
/// <param name="ShootingId">The shooting's id in the remote's catalogue</param>
/// <param name="Title">The shooting's title</param>
/// <param name="ClientName">The client the shooting was filmed for, or null</param>
/// <param name="ProjectName">The project the shooting belongs to, or null</param>
/// <param name="ProductionDate">The shooting's production date according to the sender, or null</param>
/// <param name="SourceDeviceName">The name of the device the shooting came from, or null</param>
/// <param name="PushedAtUtc">When the remote received the push</param>
/// <param name="AssetCount">How many assets the shooting contains</param>
/// <param name="TotalBytes">The combined size of those assets in bytes</param>
public sealed record RemoteShooting(Guid ShootingId, string Title, string? ClientName, string? ProjectName, DateTime? ProductionDate, string? SourceDeviceName, DateTime PushedAtUtc, int AssetCount, long TotalBytes);
