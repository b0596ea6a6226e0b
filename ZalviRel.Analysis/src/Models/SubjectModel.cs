using ZalviRel.Analysis.Onnx;
using ZalviRel.Core.Analysis;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Models;

/// <summary>
/// Finds the subject model and keeps its session loaded, once the host wires it in.
/// </summary>
/// <remarks>
/// <para>
/// Only one subject model is published at a time; analysis always uses whichever one is set to
/// current, and which that is belongs to the backend. The build does not name it, because every
/// model ships under its own name and naming one here would need a rebuild for each. The session is
/// loaded at most once per process, and only when a subject pass actually reaches an image.
/// </para>
/// <para>
/// Every failure here—no model published, none downloaded, a file that will not open—becomes "there
/// is no model to use", which simply turns subject tagging off for the session. The rest of analysis
/// is unaffected, which is the requirement: a build with no usable subject model must behave
/// as if this package was never there.
/// </para>
/// </remarks>
public sealed partial class SubjectModel : IDisposable
{
    private readonly ModelStore _models;
    private readonly ILogger<SubjectModel> _logger;
    // Guards the load itself: without it, two files analysed at once would both open the model.
    private readonly SemaphoreSlim _load = new(1, 1);
    private ModelDescriptor? _descriptor;
    private OnnxImageEncoder? _encoder;
    private VocabularyEmbeddings? _vocabulary;
    private volatile bool _attempted;

    public SubjectModel(ModelStore store, ILogger<SubjectModel> logger)
    {
        _models = store;
        _logger = logger;
    }

    /// <summary>
    /// The loaded descriptor, or <see langword="null"/> if none has been loaded.
    /// </summary>
    internal ModelDescriptor? Descriptor => _descriptor;

    /// <summary>The descriptor, loading it first; <see langword="null"/> when no model is usable.</summary>
    internal async Task<ModelDescriptor?> GetDescriptorAsync(CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken);
        return _descriptor;
    }

    /// <summary>The loaded session, loading it first; <see langword="null"/> when no model is usable.</summary>
    internal async Task<OnnxImageEncoder?> GetEncoderAsync(CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken);
        return _encoder;
    }

    /// <summary>The ranking vectors, loading first; <see langword="null"/> when no model is usable.</summary>
    internal async Task<VocabularyEmbeddings?> GetVocabularyAsync(CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken);
        return _vocabulary;
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // The unguarded read lets every call after the first return without touching the
        // semaphore. A load that failed is never retried in this process, so a model downloaded
        // later is only picked up after a restart.
        if (_attempted)
            return;

        // Cancellation while waiting throws before the try, so the finally does not release a
        // semaphore that was never taken.
        await _load.WaitAsync(cancellationToken);
        var cancelled = false;
        try
        {
            if (_attempted)
                return;
            // This is set in the finally below, once the attempt has ended, so that every outcome
            // except cancellation, including an exception, counts as the one attempt. Callers then
            // see nulls instead of repeating a failing load on every image.

            var descriptor = await _models.GetModelAsync(ModelTask.ZeroShotEmbedding, cancellationToken);
            if (descriptor is null)
            {
                LogNoModelPublished();
                return;
            }
            // A subject model without a vocabulary cannot rank anything, so it is treated the same
            // as no model at all.
            if (descriptor.Vocabulary is null)
            {
                LogVocabularyMissing(descriptor.Key);
                return;
            }

            var weightsPath = await _models.GetFileAsync(descriptor.Weights, cancellationToken);
            var vocabularyPath = await _models.GetFileAsync(descriptor.Vocabulary, cancellationToken);

            // Embeddings first: if they do not fit the vocabulary, the session never opens, so a
            // half-loaded model cannot be left behind.
            _vocabulary = VocabularyEmbeddings.Load(vocabularyPath, TagVocabulary.Terms);
            _encoder = OnnxImageEncoder.Load(weightsPath);
            // The descriptor is assigned last, so a non-null Descriptor implies that the encoder
            // and the vocabulary both loaded.
            _descriptor = descriptor;
            LogModelLoaded(descriptor.Key);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A bad model file must not stop analysis: subject tagging turns off, the rest carries on.
            LogModelUnloadable(exception);
            _encoder = null;
            _vocabulary = null;
            _descriptor = null;
        }
        catch (OperationCanceledException)
        {
            // A cancelled load does not count as the attempt; the next caller starts it again.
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

    public void Dispose()
    {
        // Nothing else is released here; the vocabulary is plain managed arrays.
        _encoder?.Dispose();
        _load.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "No subject model is published; subject tagging stays off this session.")]
    private partial void LogNoModelPublished();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Model {ModelKey} is a zero-shot encoder but names no vocabulary file.")]
    private partial void LogVocabularyMissing(string modelKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Subject tagging is using model {ModelKey}.")]
    private partial void LogModelLoaded(string modelKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not load the subject model.")]
    private partial void LogModelUnloadable(Exception exception);
}
