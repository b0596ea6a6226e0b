namespace ZalviRel.Core.Media.Checks;

/// <summary>
/// The outcome of a shooting check: the files whose content no longer
/// matches the recorded hash, the files that are missing, and the files
/// that could not be reached.
/// </summary>
/// <param name="Checked">The number of files that resolved and were checked against their recorded hash.</param>
/// <param name="Mismatched">Paths of the files whose content no longer matches the recorded hash.</param>
/// <param name="Missing">Paths of the files that are missing.</param>
/// <param name="Unreachable">The number of files whose location is unplugged.</param>
/// <param name="Cancelled">Whether the check was cancelled before it finished; the tallies above are partial.</param>
public sealed record ShootingCheckResult(
	int Checked,
	IReadOnlyList<string> Mismatched,
	IReadOnlyList<string> Missing,
	int Unreachable,
	bool Cancelled)
{
	/// <summary>
	/// Gets a value indicating whether the check finished with every file
	/// present, reachable and matching its recorded hash.
	/// </summary>
	public bool Clean => !Cancelled && Unreachable == 0 && Mismatched.Count == 0
		&& Missing.Count == 0;
}
