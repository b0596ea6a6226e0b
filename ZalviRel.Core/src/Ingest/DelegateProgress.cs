namespace ZalviRel.Core.Ingest;

/// <summary>Progress sink that forwards each report to a delegate, synchronously.</summary>
/// <remarks>
/// Unlike <see cref="System.Progress{T}"/>, no report is posted through a sync context:
/// the handler is invoked inline on the reporting thread.
/// </remarks>
public sealed class DelegateProgress<T>(Action<T> handler) : IProgress<T>
{
    /// <inheritdoc />
    public void Report(T value) => handler(value);
}
