using System.Globalization;
using System.Text;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Media.Checks;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Media.Sources;

namespace ZalviRel.Media.Maintenance;

public sealed partial class ShootingCheckService
{
    /// <summary>Writes the check's outcome into the shooting's folder, beside its files; a report
    /// that cannot be written is logged and does not fail the check.</summary>
    private async Task WriteReportAsync(Guid shootingId, IReadOnlyList<Asset> catalog, ShootingCheckResult result,
        CancellationToken cancellationToken)
    {
        var title = shootingId.ToString();
        try
        {
            var anchor = catalog.FirstOrDefault(asset => asset.RelativePath is not null);
            if (anchor is null || await shootings.GetByIdAsync(shootingId, cancellationToken) is not { } shooting
                || await SourceRoots.ResolveAsync(settings, archiveDrives, anchor.StorageLocation, anchor.ArchiveTargetId,
                    anchor.RelativePath, cancellationToken) is not { } root)
            {
                return;
            }

            title = shooting.Title;
            var folder = Path.Combine(root, LibraryPathBuilder.ShootingRelativeFolder(catalog, shooting).Replace('/', Path.DirectorySeparatorChar));
            var report = new StringBuilder()
                .AppendLine(CultureInfo.InvariantCulture, $"Check of {shooting.Title}, {DateTime.Now:yyyy-MM-dd HH:mm}")
                .AppendLine(CultureInfo.InvariantCulture, $"Verified: {result.Checked}")
                .AppendLine(CultureInfo.InvariantCulture, $"Unreachable: {result.Unreachable}")
                .AppendLine(result.Cancelled ? "Cancelled before the end." : result.Clean ? "Every file is as catalogued." : "Files that differ or are missing:");
            foreach (var path in result.Mismatched) report.AppendLine("Changed: " + path);
            foreach (var path in result.Missing) report.AppendLine("Missing: " + path);
            await File.WriteAllTextAsync(Path.Combine(folder, ShootingCheckDefaults.ReportFileName), report.ToString(), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogReportNotWritten(title, exception);
        }
    }
}
