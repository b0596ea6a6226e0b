using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// Reaches Resolve by running the program's own bridge script (<c>Resolve/DaVinciResolveBridge.py</c>
/// beside the program) with the Python of <c>ResolvePythonPath</c> and Resolve's scripting module
/// from <c>ResolveScriptingApiPath</c>: one command per run, its payload as JSON on standard input,
/// its answer as one camelCase JSON line on standard output. One command runs at a time.
/// </summary>
public sealed partial class DaVinciResolveBridge(IServiceScopeFactory scopes, ILogger<DaVinciResolveBridge> logger) : IDaVinciResolveBridge
{
    /// <summary>Resolve's process names: <c>Resolve</c> on Windows and macOS, <c>resolve</c> on Linux.</summary>
    internal static readonly string[] ResolveProcessNames = ["Resolve", "resolve"];

    /// <summary>The module Resolve's scripting folder holds.</summary>
    private const string ScriptingModuleFileName = "DaVinciResolveScript.py";

    /// <summary>A command that has not answered by then is taken as Resolve waiting on a dialog.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(5);

    private static readonly string ScriptPath = Path.Combine(AppContext.BaseDirectory, "Resolve", "DaVinciResolveBridge.py");

    /// <summary>Web defaults with camelCase enum names: the script's answers are camelCase.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Whether a Resolve process runs on this machine.</summary>
    public static bool IsResolveRunning() => AnyProcessRunning(ResolveProcessNames);

    /// <summary>Where Resolve's application is installed by default, or null on an unknown OS.</summary>
    public static string? ApplicationPath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Blackmagic Design", "DaVinci Resolve", "Resolve.exe");
        if (OperatingSystem.IsMacOS())
            return "/Applications/DaVinci Resolve/DaVinci Resolve.app";
        return OperatingSystem.IsLinux() ? "/opt/resolve/bin/resolve" : null;
    }

    /// <summary>Whether Resolve's application lies at its install path (an .app bundle is a folder).</summary>
    public static bool IsInstalled() => ApplicationPath() is { } path && (File.Exists(path) || Directory.Exists(path));

    /// <summary>Resolve's scripting modules folder where the scripting reference puts it, or null on an unknown OS.</summary>
    internal static string? DefaultScriptingApiPath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Blackmagic Design", "DaVinci Resolve", "Support", "Developer", "Scripting", "Modules");
        if (OperatingSystem.IsMacOS())
            return "/Library/Application Support/Blackmagic Design/DaVinci Resolve/Developer/Scripting/Modules";
        return OperatingSystem.IsLinux() ? "/opt/resolve/Developer/Scripting/Modules" : null;
    }

    /// <inheritdoc />
    public Task<BridgeResult> EnsureProjectAsync(BridgeRequest request, CancellationToken cancellationToken = default)
        => RunAsync("ensure-project", request, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> RenameProjectAsync(string oldName, string newName, CancellationToken cancellationToken = default)
        => RunAsync("rename-project", new { oldName, newName }, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> ReadMarksAsync(string projectName, CancellationToken cancellationToken = default)
        => RunAsync("read-marks", new { projectName }, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> GetProjectModifiedAsync(string projectName, CancellationToken cancellationToken = default)
        => RunAsync("project-modified", new { projectName }, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> ExportProjectAsync(BridgeExportRequest request, CancellationToken cancellationToken = default)
        => RunAsync("export-project", request, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> ReloadProjectAsync(string projectName, CancellationToken cancellationToken = default)
        => RunAsync("reload-project", new { projectName }, cancellationToken);

    /// <inheritdoc />
    public Task<BridgeResult> RefreshMaterialsAsync(IReadOnlyList<string> changedFonts, CancellationToken cancellationToken = default)
        => RunAsync("refresh-materials", new { changedFonts }, cancellationToken);

    /// <summary>Runs one command of the bridge script; the render commands answer in the result's <c>render</c> key.</summary>
    public async Task<BridgeResult> RunAsync(string command, object payload, CancellationToken cancellationToken = default)
    {
        var (python, modules) = await StoredPathsAsync(cancellationToken);
        return await RunAsync(command, payload, python ?? DefaultPython, modules ?? DefaultScriptingApiPath(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ResolveSetup> DetectSetupAsync(CancellationToken cancellationToken = default)
    {
        var (python, modules) = await StoredPathsAsync(cancellationToken);
        // A Python that is not there leaves the one on the PATH; the modules are the stored folder
        // or the default one, whichever holds the scripting module.
        var foundPython = python is not null && File.Exists(python) ? python : null;
        var foundModules = new[] { modules, DefaultScriptingApiPath() }
            .FirstOrDefault(folder => folder is not null && File.Exists(Path.Combine(folder, ScriptingModuleFileName)));
        var preferences = ResolvePreferences.DefaultDirectory();
        return new ResolveSetup(
            foundPython,
            foundModules,
            preferences is null ? null : ResolvePreferences.IsScriptingEnabled(preferences),
            IsResolveRunning(),
            await RunAsync("check", new { }, foundPython ?? DefaultPython, foundModules, cancellationToken));
    }

    /// <inheritdoc />
    public ResolveScriptingSwitch EnableExternalScripting()
    {
        // Resolve reads the switch at its start and writes its preferences when it quits.
        if (IsResolveRunning())
            return ResolveScriptingSwitch.ResolveRunning;
        if (ResolvePreferences.DefaultDirectory() is not { } directory)
            return ResolveScriptingSwitch.PreferencesMissing;
        try
        {
            return ResolvePreferences.EnableScripting(directory) ? ResolveScriptingSwitch.Enabled : ResolveScriptingSwitch.PreferencesMissing;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogScriptingNotSwitched(logger, directory, exception);
            return ResolveScriptingSwitch.Failed;
        }
    }

    private static string DefaultPython => OperatingSystem.IsWindows() ? "python" : "python3";

    /// <summary>The two machine settings, null where blank.</summary>
    private async Task<(string? Python, string? Modules)> StoredPathsAsync(CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        var python = await settings.GetValueAsync(ResolveDefaults.PythonPathSettingKey, cancellationToken);
        var modules = await settings.GetValueAsync(ResolveDefaults.ScriptingApiPathSettingKey, cancellationToken);
        return (string.IsNullOrWhiteSpace(python) ? null : python.Trim(), string.IsNullOrWhiteSpace(modules) ? null : modules.Trim());
    }

    private async Task<BridgeResult> RunAsync(string command, object payload, string python, string? modules, CancellationToken cancellationToken)
    {
        if (!IsResolveRunning())
            return new BridgeResult(BridgeStatus.NotRunning, 0, "DaVinci Resolve is not running.");
        if (modules is null || !File.Exists(Path.Combine(modules, ScriptingModuleFileName)))
            return new BridgeResult(BridgeStatus.ScriptingUnavailable, 0, $"Resolve's scripting module was not found in '{modules}'.");

        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await RunScriptAsync(command, JsonSerializer.Serialize(payload, payload.GetType(), Json), python, modules, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<BridgeResult> RunScriptAsync(string command, string payload, string python, string modules, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(ScriptPath);
        start.ArgumentList.Add(command);
        start.Environment["PYTHONPATH"] = modules;
        start.Environment["PYTHONIOENCODING"] = "utf-8";

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            return new BridgeResult(BridgeStatus.ScriptingUnavailable, 0, $"Python could not be started ('{python}'): {exception.Message}");
        }

        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardInput.WriteAsync(payload);
        process.StandardInput.Close();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(CommandTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            cancellationToken.ThrowIfCancellationRequested();
            return new BridgeResult(BridgeStatus.Busy, 0, $"Resolve did not answer '{command}' within {CommandTimeout.TotalMinutes} minutes.");
        }

        // The answer is the last line; anything the modules print before it is not ours.
        var answer = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        try
        {
            if (answer is not null && JsonSerializer.Deserialize<BridgeResult>(answer, Json) is { } result)
                return result;
        }
        catch (JsonException)
        {
        }

        var detail = (await error).Trim();
        LogScriptFailed(logger, command, process.ExitCode, detail);
        return new BridgeResult(BridgeStatus.Error, 0, detail.Length > 0 ? detail : $"The Resolve bridge gave no answer to '{command}'.");
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve bridge script gave no answer to {Command} (exit code {ExitCode}): {Error}")]
    private static partial void LogScriptFailed(ILogger logger, string command, int exitCode, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Resolve's preferences in {Directory} could not be written; external scripting stays as it was.")]
    private static partial void LogScriptingNotSwitched(ILogger logger, string directory, Exception exception);
}
