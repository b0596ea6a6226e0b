namespace ZalviRel.Core.Ingest.Relocation;

/// <summary>
/// Which Designation root a relocation moves — its working root or its
/// library root.
/// </summary>
public enum RootKind
{
    /// <summary>
    /// Its rows hold ArchivePath, Shootings.Folder and the Library copy root.
    /// </summary>
    Library,
    /// <summary>
    /// Its rows hold Assets.WorkingPath.
    /// </summary>
    Working
}
