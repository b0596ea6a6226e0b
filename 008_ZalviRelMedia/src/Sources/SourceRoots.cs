namespace ZalviRel.Media.Sources;

/// <summary>
/// Holds no members.
/// </summary>
internal static class SourceRoots
{
}
