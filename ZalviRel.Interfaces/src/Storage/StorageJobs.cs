using ZalviRel.Core.Storage.DiskBackup;

namespace ZalviRel.Interfaces.Storage
{
    /// <summary>
    /// Hands a shooting's items to the background upload queue.
    /// </summary>
    public interface IUploadAdoption
    {
        /// <summary>
        /// Queues the given items, tagged with the shooting they belong to, for background upload.
        /// </summary>
        void Enqueue(IReadOnlyList<Guid> itemIds, Guid shootingId);
    }
}

namespace ZalviRel.Interfaces.Storage.Backup
{
    /// <summary>
    /// The background backup queue. Paused, the drain stops at its next item boundary and
    /// resumes when unpaused.
    /// </summary>
    public interface IBackupQueue
    {
        /// <summary>
        /// Adds a shooting to the backup drain, which runs item by item so a pause can take effect
        /// between items.
        /// </summary>
        void Enqueue(Guid shootingId);
        bool IsPaused { get; }
        /// <summary>
        /// Pausing stops the drain only at the next item boundary, not mid-item.
        /// </summary>
        void SetPaused(bool paused);
    }

    /// <summary>
    /// Byte movement for the periodic local-disk copy.
    /// </summary>
    public interface IDiskBackupService
    {
        /// <summary>Nothing stored — computed before the consent step so the dialog can state the
        /// real byte count.</summary>
        Task<DiskBackupPlan> PlanAsync(string targetRoot, bool verify = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Uses the same target root and verify flag that PlanAsync took, so the consent dialog's
        /// byte count matches the run.
        /// </summary>
        Task<DiskBackupResult> RunAsync(
            string targetRoot,
            bool verify = false,
            IProgress<DiskBackupProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Runs a disk backup in the background. Copy progress and completion are broadcast as
    /// <see cref="Changed"/>.
    ///
    /// TargetRoot is the backup root for the duration of a run; null whenever no run is in the air.
    /// </summary>
    public interface IDiskBackupRunner
    {
        /// <summary>Starts a backup when none is in flight; false otherwise.</summary>
        bool TryStart(string targetRoot, bool verify = false);

        /// <summary>Cancels the backup in flight, if any.</summary>
        void Cancel();

        /// <summary>Fires when state changes (progress, completion) so an open
        /// window re-renders its backup section.</summary>
        event Action? Changed;

        /// <summary>
        /// Progress of the run in flight, read by a window when Changed fires.
        /// </summary>
        DiskBackupProgress Current { get; }

        /// <summary>
        /// Outcome of the most recent finished run.
        /// </summary>
        DiskBackupResult LastResult { get; }

        /// <summary>
        /// Set only while a run is in flight; a window can use null to show that no backup is
        /// active.
        /// </summary>
        string? TargetRoot { get; }
    }
}
