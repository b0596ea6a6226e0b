/*
 * Declares the logging methods of the Resolve editing service. The Microsoft.Extensions.Logging
 * source generator writes their bodies from each attribute, and every message carries the shooting
 * id as a structured value. Where an attribute sets no Level, the level is a parameter, so the
 * call site chooses the severity.
 */
using ZalviRel.Core.Editing.Resolve;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve;

public sealed partial class DaVinciResolveEditingService
{
    /// <summary>
    /// Callers pass DaVinciResolveBridge.FailureLevel of the bridge status as the level, so how
    /// loudly a failed open is logged follows from that status. Status and message come straight
    /// from the BridgeResult.
    /// </summary>
    [LoggerMessage(Message = "Resolve could not open shooting {ShootingId}: {Status} {Message}")]
    private static partial void LogOpenFailed(ILogger logger, LogLevel level, Guid shootingId, BridgeStatus status, string? message);

    [LoggerMessage(Message = "Resolve could not export the project of shooting {ShootingId}: {Status} {Message}")]
    private static partial void LogExportFailed(ILogger logger, LogLevel level, Guid shootingId, BridgeStatus status, string? message);

    /// <summary>
    /// Two paths share this message: hashing the exported file and writing the sync note. In both,
    /// the old note is left as it was. The exported file then no longer matches it, which is why
    /// the text says the next open takes the .drp in.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not note the Resolve project file of shooting {ShootingId}; the next open takes the .drp over the local project.")]
    private static partial void LogNoteFailed(ILogger logger, Exception exception, Guid shootingId);

    /// <summary>
    /// Logged when reading the AutoBackup setting or enqueueing the shooting throws. By then the
    /// export itself has already succeeded.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not queue the push of shooting {ShootingId} after exporting its Resolve project; the .drp travels with the next push.")]
    private static partial void LogPushNotQueued(ILogger logger, Exception exception, Guid shootingId);

    [LoggerMessage(Message = "Resolve could not say whether the project of shooting {ShootingId} changed: {Status} {Message}")]
    private static partial void LogModifiedFailed(ILogger logger, LogLevel level, Guid shootingId, BridgeStatus status, string? message);

    /// <summary>
    /// Written when fetching the .drp from the cloud throws a network or IO error, or is cancelled
    /// without the caller asking for it.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The cloud storage could not be asked for the Resolve project file of shooting {ShootingId}; a project file that lies here is worked with, and without one no project is created.")]
    private static partial void LogCloudNotAsked(ILogger logger, Exception exception, Guid shootingId);

    /// <summary>
    /// Both the backup path and the export path log this before any export runs, when the file's
    /// hash differs from the one in this device's note.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "The Resolve project of shooting {ShootingId} was not exported: the project file in the shooting is not the one this device last imported or exported. Opening the shooting in Resolve takes it in first.")]
    private static partial void LogProjectFileNewer(ILogger logger, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve project file of shooting {ShootingId} was not sent: the cloud storage holds one this device never saw, or another device took the editing lock meanwhile. Nothing was overwritten; the next open takes the cloud's.")]
    private static partial void LogPushConflict(ILogger logger, Guid shootingId);

    /// <summary>
    /// This one is for a push that returned the Failed status with a reason; LogPushError below is
    /// for a push that threw.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve project file of shooting {ShootingId} did not reach the cloud storage ({Reason}); the next export or backup sends it again.")]
    private static partial void LogPushFailed(ILogger logger, Guid shootingId, string? reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve project file of shooting {ShootingId} could not be sent to the cloud storage; the next export or backup sends it again.")]
    private static partial void LogPushError(ILogger logger, Exception exception, Guid shootingId);
}
