/*
 * Holds the services used to end a shooting's editing, and the warnings logged when one step of
 * that work fails. The constructor requires the shooting repository, the Capture One service,
 * settings and a logger. The Lightroom, local copy, catalog backup, removal and Resolve services
 * default to null, so the service can be built without them. Each logging method is a
 * source-generated warning that takes the shooting id and the exception. Its text says the editing
 * still ends after the failed step.
 */
using System;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Common
{
    /// <summary>Closes a shooting's editing: ends each program's session, backs up its catalog and project,
    /// and releases the originals when automatic release is on.</summary>
    public sealed partial class EditingEndService : IEditingEndService
    {
        /// <summary>
        /// The constructor stores the required dependencies as passed and does not check them for
        /// null.
        /// </summary>
        private readonly IShootingRepository _shootings;
        private readonly ICaptureOneEditingService _captureOne;
        private readonly ISettingsRepository _settings;
        private readonly ILogger<EditingEndService> _logger;
        /// <summary>
        /// This field is null when no Lightroom service is supplied, and the same holds for the
        /// four optional fields after it.
        /// </summary>
        private readonly ILightroomEditingService? _lightroom;
        private readonly ILocalCopyService? _copies;
        private readonly LightroomCatalogBackup? _catalogBackup;
        private readonly ILightroomRemovals? _removals;
        private readonly IDaVinciResolveEditingService? _resolve;

        public EditingEndService(
            IShootingRepository shootings,
            ICaptureOneEditingService captureOne,
            ISettingsRepository settings,
            ILogger<EditingEndService> logger,
            ILightroomEditingService? lightroom = null,
            ILocalCopyService? copies = null,
            LightroomCatalogBackup? catalogBackup = null,
            ILightroomRemovals? removals = null,
            IDaVinciResolveEditingService? resolve = null)
        {
            _shootings = shootings;
            _captureOne = captureOne;
            _settings = settings;
            _logger = logger;
            _lightroom = lightroom;
            _copies = copies;
            _catalogBackup = catalogBackup;
            _removals = removals;
            _resolve = resolve;
        }

        /// <summary>
        /// Of all these warnings, only the marks failure says the Resolve project is still exported
        /// afterwards.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Taking shooting {ShootingId}'s marks from Resolve failed; the project is still exported and the editing ends.")]
        private static partial void LogMarksFailed(ILogger logger, Guid shootingId, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Backing up shooting {ShootingId}'s Lightroom catalog failed; the editing still ended.")]
        private static partial void LogCatalogBackupFailed(ILogger logger, Guid shootingId, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Exporting shooting {ShootingId}'s Resolve project failed; the editing still ended.")]
        private static partial void LogProjectBackupFailed(ILogger logger, Guid shootingId, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "The last Resolve backup of shooting {ShootingId} could not be read for the warning; it goes out without the time.")]
        private static partial void LogProjectBackupStampUnreadable(ILogger logger, Guid shootingId, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Automatic release of shooting {ShootingId}'s originals failed; the editing still ended.")]
        private static partial void LogAutoReleaseFailed(ILogger logger, Guid shootingId, Exception exception);
    }
}
