using Microsoft.ML.OnnxRuntime;

namespace ZalviRel.Analysis.Onnx;

/// <summary>Opens ONNX sessions with this app's execution-provider policy.</summary>
internal static class OnnxSessions
{
    /// <summary>
    /// Opens a session over the given weights, asking for the Core ML provider first on
    /// macOS. Nodes the provider cannot run fall back to CPU;
    /// if the provider is unavailable, the session is CPU-only.
    /// </summary>
    internal static InferenceSession Open(string weightsPath)
    {
        // The session is built from these options before they are disposed when Open returns.
        using var options = new SessionOptions();
        try
        {
            // Only macOS asks for Core ML; on every other system the session gets the default
            // providers.
            if (OperatingSystem.IsMacOS())
            {
                options.AppendExecutionProvider_CoreML(CoreMLFlags.COREML_FLAG_USE_NONE);
            }
        }
        // The provider could not be registered. That is a property of the runtime build
        // and the host, both unknowable to the caller: a fresh session will still run,
        // on CPU.
        catch (Exception exception) when (
            exception is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException
                or PlatformNotSupportedException)
        {
            // Session options refused the execution provider.
        }

        // Loading errors here, such as a missing or corrupt weights file, are not caught and reach
        // the caller.
        return new InferenceSession(weightsPath, options);
    }
}
