/*
 * One requested cut, with in and out times in seconds and an optional name.
 */
namespace ZalviRel.Core.Media.Videos;

public sealed record SplitSegment
{
    public required double InSeconds { get; init; }

    public required double OutSeconds { get; init; }

    public string? Name { get; init; }
}
