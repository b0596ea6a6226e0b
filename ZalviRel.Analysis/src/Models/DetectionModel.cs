using ZalviRel.Core.Analysis;
using ZalviRel.Analysis.Onnx;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Models;

/// <summary>
/// The published object detector: boxes and labels out of an image.
/// </summary>
/// <remarks>
/// <para>
/// Descriptor and weights are loaded lazily, on the first asset analyzed, and only once per
/// session: if nothing usable is published or loading fails, object detection stays off until
/// the app restarts.
/// </para>
/// </remarks>
/// <param name="store">The cache holding descriptors and weights.</param>
/// <param name="logger">Where degradation is written, rarely.</param>
public sealed partial class DetectionModel(ModelStore store, ILogger<DetectionModel> logger) : IDisposable
{
    private readonly SemaphoreSlim _load = new(1, 1);
    private ModelDescriptor? _descriptor;
    private OnnxObjectDetector? _detector;
    /// <summary>
    /// The first check of this flag runs without the lock, which is why it is checked again under
    /// it. It is set once the attempt has finished, whatever its outcome but cancellation, so a
    /// failed or empty load is never retried.
    /// </summary>
    private volatile bool _attempted;

    /// <summary>The published descriptor this session loaded, or <c>null</c> while none is usable.</summary>
    internal ModelDescriptor? Descriptor => _descriptor;

    /// <summary>The descriptor that would run, loading the published model first if nothing has yet.</summary>
    internal async Task<ModelDescriptor?> GetDescriptorAsync(CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken);
        return _descriptor;
    }

    /// <summary>
    /// The running detector, or <c>null</c> while none is loaded.
    /// </summary>
    internal async Task<OnnxObjectDetector?> GetDetectorAsync(CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken);
        return _detector;
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_attempted)
        {
            return;
        }

        // Cancellation while waiting throws before the flag is set, so a later call can still
        // attempt the load.
        await _load.WaitAsync(cancellationToken);
        var cancelled = false;
        try
        {
            if (_attempted)
            {
                return;
            }

            // One attempt per session, whatever its outcome but cancellation.
            // Cancellation during the load is rethrown rather than logged, and does not count as
            // the attempt: the next caller starts the load again.
            var descriptor = await store.GetModelAsync(ModelTask.ObjectDetection, cancellationToken);
            if (descriptor is null)
            {
                LogNoModelPublished();
                return;
            }

            // A detector whose classes cannot be named would decode every box to '#0'; that is
            // a packaging error, not a model that works quietly.
            if (descriptor.Labels is not { Count: > 0 })
            {
                LogLabelsMissing(descriptor.Key);
                return;
            }

            var weights = await store.GetFileAsync(descriptor.Weights, cancellationToken);
            _detector = OnnxObjectDetector.Load(weights);
            // The descriptor is set only after the detector has opened, so Descriptor is non-null
            // only when a detector runs.
            _descriptor = descriptor;
            LogModelLoaded(descriptor.Key);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Detection stays off this session; analysis goes on without it.
            LogModelUnloadable(exception);
            // Both are reset so a failure after a partial load leaves no descriptor without a
            // detector.
            _detector = null;
            _descriptor = null;
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            throw;
        }
        finally
        {
            if (!cancelled)
                _attempted = true;
            _load.Release();
        }
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public void Dispose()
    {
        // The detector is released along with the semaphore.
        _detector?.Dispose();
        _load.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "No detector is published; object detection stays off this session.")]
    private partial void LogNoModelPublished();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Detector {ModelKey} names no labels.")]
    private partial void LogLabelsMissing(string modelKey);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Object detection is using model {ModelKey}.")]
    private partial void LogModelLoaded(string modelKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not load the detector.")]
    private partial void LogModelUnloadable(Exception exception);
}
