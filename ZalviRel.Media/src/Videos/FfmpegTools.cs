using System.ComponentModel;
using System.Diagnostics;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Media.Videos;

internal static class FfmpegTools
{
    internal static async Task<string> ResolveFfmpegPathAsync(
        ISettingsRepository settings, CancellationToken cancellationToken)
    {
        // An empty or whitespace setting falls back to the bare name, so the process start
        // resolves it through PATH.
        var configured = await settings.GetValueAsync("FfmpegPath", cancellationToken);
        return string.IsNullOrWhiteSpace(configured) ? "ffmpeg" : configured;
    }

    internal static async Task<string> ResolveFfprobePathAsync(
        ISettingsRepository settings, CancellationToken cancellationToken)
    {
        var configured = await settings.GetValueAsync("FfmpegPath", cancellationToken);
        if (string.IsNullOrWhiteSpace(configured))
        {
            return "ffprobe";
        }

        // A bare file name has no directory, so ffprobe is then looked up on PATH instead of
        // beside it.
        var directory = Path.GetDirectoryName(configured);
        if (string.IsNullOrEmpty(directory))
        {
            return "ffprobe";
        }

        // The ffprobe name takes the ffmpeg extension, so a configured "ffmpeg.exe" looks for
        // "ffprobe.exe" in the same folder.
        var sibling = "ffprobe" + Path.GetExtension(configured);
        var siblingPath = Path.Combine(directory, sibling);
        // When no sibling exists, the bare name is used rather than a path that would fail to
        // start.
        return File.Exists(siblingPath) ? siblingPath : "ffprobe";
    }

    // FFmpeg writes its output to the named path, so the artifact is first written to a unique
    // sibling and then moved into place. A unique name also keeps two jobs from sharing one.
    internal static async Task<bool> WriteAtomicallyAsync(
        string ffmpegPath,
        string targetPath,
        Func<string, IEnumerable<string>> buildArguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        var extension = Path.GetExtension(targetPath);
        // The staging name keeps the target extension last, so an FFmpeg output format inferred
        // from the extension still matches.
        var stagingPath = $"{targetPath}.{Guid.CreateVersion7():N}.tmp{extension}";
        try
        {
            if (!await RunAsync(ffmpegPath, buildArguments(stagingPath), timeout, cancellationToken)
                || !File.Exists(stagingPath))
            {
                return false;
            }

            // When another writer has already placed the artifact, that copy is kept.
            try
            {
                // Without overwrite, a target that already exists makes Move throw, and the filter
                // below keeps that copy.
                File.Move(stagingPath, targetPath);
            }
            catch (IOException) when (File.Exists(targetPath))
            {
            }

            return true;
        }
        finally
        {
            // Staging is removed on every path out, including a timeout, a failed move and a
            // caller cancellation.
            if (File.Exists(stagingPath))
            {
                try
                {
                    File.Delete(stagingPath);
                }
                catch (IOException)
                {
                    // A leftover staging file must not mask the outcome of the write.
                }
            }
        }
    }

    internal static async Task<bool> RunAsync(
        string ffmpegPath, IEnumerable<string> arguments,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            var capture = await CaptureAsync(
                ffmpegPath, arguments, timeout, cancellationToken);
            // A null capture means a timeout or a failed start, and both count as failure just
            // like a non-zero exit code.
            return capture is not null && capture.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // ffmpeg is not installed or not on PATH — a steady-state condition.
            return false;
        }
    }

    internal static async Task<ProcessCapture?> CaptureAsync(
        string fileName,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each argument as its own item, so paths with spaces or quotes
            // need no escaping.
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return null;
        }

        // one deadline covers whole-process work; output is read concurrently so neither
        // pipe nor the timeout can deadlock the other.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source trips on either the timeout or the caller token, and the catch below
        // tells them apart.
        timeoutSource.CancelAfter(timeout);
        try
        {
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutSource.Token);
            await process.WaitForExitAsync(timeoutSource.Token);
            return new ProcessCapture(process.ExitCode, await stdoutTask, await stderrTask);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            // A caller cancellation is rethrown only after the child process has been killed, so
            // no encoder outlives the request.
            cancellationToken.ThrowIfCancellationRequested();
            // A timeout is not a caller cancellation: it surfaces as null.
            return null;
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            // The whole tree is killed so any helper process started by the tool does not keep
            // running.
            process.Kill(entireProcessTree: true);
            // The wait is bounded so a process that will not die cannot stall the caller.
            process.WaitForExit(TimeSpan.FromSeconds(1));
        }
        catch (Exception exception) when (
            exception is SystemException or AggregateException)
        {
        }
    }
}

internal sealed record ProcessCapture(
    int ExitCode, string StandardOutput, string StandardError);
