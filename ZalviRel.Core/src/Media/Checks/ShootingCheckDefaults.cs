namespace ZalviRel.Core.Media.Checks;

/// <summary>
/// The report lives next to its archive copy — the library side lives in
/// the disk backup, whose own report this does not overwrite.
/// </summary>
public static class ShootingCheckDefaults
{
    /// <summary>
    /// Written beside the archive copy, so it must differ from the disk backup's report name.
    /// </summary>
    public const string ReportFileName = "check-report.txt";
}
