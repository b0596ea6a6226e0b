using System.Reflection;

namespace ZalviRel.Analysis.Models;

/// <summary>Where the model registry and its model files live, and what this app is.</summary>
/// <remarks>
/// <para>
/// The manifest is one JSON document; the model file addresses it names are resolved against
/// the manifest's own address. The defaults point at the published registry.
/// </para>
/// </remarks>
public sealed class ModelStoreOptions
{
    /// <summary>The published registry this build fetches by default.</summary>
    public const string DefaultManifestUrl = "https://photodesk.example/models/manifest.json";

    /// <summary>Where the published manifest is fetched from.</summary>
    public string ManifestUrl { get; init; } = DefaultManifestUrl;

    /// <summary>
    /// The cache downloaded files live in.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Machine-local: the default puts files in <c>photodesk/models</c> under the local
    /// application data directory, untouched by settings synchronization.
    /// </para>
    /// </remarks>
    public string CacheDirectory { get; init; } = DefaultCacheDirectory();

    /// <summary>This app's version, compared against each model's floor before selection.</summary>
    public string AppVersion { get; init; } = CurrentAppVersion();

    /// <summary>
    /// DoNotVerify returns the path even if the folder does not exist yet; EnsureFileAsync creates
    /// it.
    /// </summary>
    private static string DefaultCacheDirectory() => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "photodesk",
        "models");

    private static string CurrentAppVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
}
