/*
 * Finds the per-user folder where the application keeps its data, and a logs folder inside it.
 * Each read creates the directory, so callers can write straight into the returned path.
 */
namespace ZalviRel.Core.Configuration;

public static class AppDirectories
{
    private const string ApplicationFolderName = "ingest.studio";

    public const string DataDirectoryVariable = "ZALVIREL_DATA_DIR";

    public static string DataDirectory
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            // A non-blank environment override wins and is used as given, without the application
            // folder name appended.
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                Directory.CreateDirectory(overridePath);
                return overridePath;
            }

            var baseDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create);
            // If no local application data folder can be resolved, the application's own base
            // directory is used instead.
            if (string.IsNullOrWhiteSpace(baseDirectory))
                baseDirectory = AppContext.BaseDirectory;

            var directory = Path.Combine(baseDirectory, ApplicationFolderName);
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string LogsDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
