using System.Collections.ObjectModel;
using System.Reflection;

namespace ZalviRel.Diagnostics.SelfTests;

/// <summary>
/// Extracts the embedded SelfTest sample media and writes unique per-run copies.
/// The samples are embedded as assembly resources.
/// </summary>
public static class SelfTestSamples
{
    private const string ResourcePrefix = "ZalviRel.Diagnostics.Resources.SelfTest.sample.";

    /// <summary>
    /// Every extension the SelfTest should cover. Each extension is extracted as its own file.
    /// </summary>
    public static IReadOnlyList<string> CoveredExtensions { get; } = new ReadOnlyCollection<string>(new[]
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".tif",
        ".tiff",
        ".webp",
        ".avif",
        ".mp4",
        ".mov",
        ".m4v",
        ".avi",
        ".mts",
        ".m2ts",
        ".mkv",
        ".mxf",
    });

    /// <summary>
    /// Extensions that have no embedded sample and are therefore not covered by the SelfTest.
    /// </summary>
    public static IReadOnlyList<string> UncoveredExtensions { get; } = new ReadOnlyCollection<string>(new[]
    {
        ".arw",
        ".heic",
        ".heif",
        ".crm",
        ".wav",
        ".aif",
        ".aiff",
        ".flac",
        ".mp3",
        ".m4a",
        ".cr2",
        ".cr3",
        ".nef",
        ".nrw",
        ".sr2",
        ".raf",
        ".dng",
        ".orf",
        ".rw2",
        ".pef",
        ".srw",
        ".x3f",
        ".3fr",
        ".iiq",
        ".gpr",
    });

    /// <summary>
    /// Copies every embedded sample into <paramref name="targetFolder"/>, one file per extension.
    /// Returns the absolute path of each file written, in <see cref="CoveredExtensions"/> order.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ExtractAsync(string targetFolder, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFolder);

        // Also creates missing parent folders, and does nothing if the folder already exists.
        Directory.CreateDirectory(targetFolder);

        Assembly assembly = Assembly.GetExecutingAssembly();
        List<string> written = new List<string>(CoveredExtensions.Count);

        foreach (string extension in CoveredExtensions)
        {
            // The leading dot is dropped, so ".m2ts" maps to the resource ending
            // "SelfTest.sample.m2ts".
            string resourceName = ResourcePrefix + extension.TrimStart('.');
            // A covered extension with no embedded resource stops extraction; files written for
            // earlier extensions remain.
            Stream source = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"The sample file '{resourceName}' is missing from the assembly.");

            await using (source)
            {
                string destination = Path.Combine(targetFolder, "sample" + extension);
                // File.Create overwrites an existing file, so repeated runs into one folder
                // replace earlier samples.
                await using (FileStream target = File.Create(destination))
                {
                    await source.CopyToAsync(target, cancellationToken);
                }
                // Added only after the copy finishes, keeping the result in CoveredExtensions
                // order.
                written.Add(destination);
            }
        }

        return written;
    }

    /// <summary>
    /// Writes a copy of the PNG sample whose content differs for every run, so each run delivers
    /// distinct content under an identical relative path.
    /// </summary>
    public static async Task<string> WriteUniqueFileAsync(string targetFolder, CancellationToken cancellationToken = default)
    {
        // ExtractAsync must already have written sample.png into this folder, or File.Copy throws.
        string source = Path.Combine(targetFolder, "sample.png");
        string destination = Path.Combine(targetFolder, "sample-unique.png");
        File.Copy(source, destination, overwrite: true);
        // The "N" format gives 32 hex digits without hyphens; appending them changes the bytes on
        // every run while the file name stays the same.
        await File.AppendAllTextAsync(destination, Guid.CreateVersion7().ToString("N"), cancellationToken);
        return destination;
    }
}
