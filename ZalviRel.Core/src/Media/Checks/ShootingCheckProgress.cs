namespace ZalviRel.Core.Media.Checks;

/// <summary>
/// Reports the progress of checking the files against the shooting's
/// recorded hashes.
/// </summary>
/// <param name="Files">The asset files considered so far.</param>
/// <param name="TotalFiles">The total number of asset files.</param>
/// <param name="CurrentName">The library-relative path of the file most recently considered, for display.</param>
public sealed record ShootingCheckProgress(int Files, int TotalFiles, string CurrentName);
