namespace ZalviRel.Interfaces.Media;

/// <summary>
/// Owns delivery's background-job boundary. Server records exact bounded derivative bytes,
/// delivery descriptors, generated paths and job lines. Desktop/authoring build-local physical
/// storage is reached only by a build-shaped implementation.
/// </summary>
public interface IPortfolioRenditionService
{
    /// <summary>Starts breaking down one collection's pictures in the background; re-prints when the set changes in between. What each callback arrives on is the subscriber's print job's business.</summary>
    /// <remarks>
    /// Unlike the rendition and analysis pipelines' callbacks (<see cref="IMediaCachePublisher"/>, the pair of which both arrive from one thread only), these arrive from whichever <see cref="Task.ContinueWith(Action{Task})"/> chain the completion loop continues a job's work on — a worker thread when the queue had reached this collection before the subscriber's tool was opened: a WinForms consumer invoking its UI directly from here throws <c>InvalidOperationException</c> ("Invalid cross-thread access"). A tool subscribed from any thread — even the process's own composition root — marshals to its own UI thread before touching anything.
    /// </remarks>
    void Enqueue(Guid collectionId);

    /// <summary>Subscribes to a collection's OWN progress callbacks. Dispose removes the subscription; no subscription at all is many tools' steady state (the registry's own <c>ShootingPublishing</c> tool, the viewing tool) — see the implementation's own remarks.</summary>
    IDisposable Subscribe(Action<ZalviRel.Core.Media.RenditionProgress> onProgress);

    /// <summary>One collection's progress right now, or <see cref="ZalviRel.Core.Media.RenditionProgress.None" /> when none is running or queued — what a UI reads at the moment it subscribes, so it starts up to date rather than waiting for the next callback.</summary>
    ZalviRel.Core.Media.RenditionProgress GetProgress(Guid collectionId);

    /// <summary>Removes breakdown folders and bounded derivative bytes for which no catalog-backed collection can now answer.</summary>
    Task<int> RemoveOrphansAsync(CancellationToken cancellationToken = default);
}
