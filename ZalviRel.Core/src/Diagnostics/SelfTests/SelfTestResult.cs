/*
 * Holds a self-test run as records: a report whose steps each carry kind, status, message,
 * duration and uncovered extensions, succeeding unless a step failed.
 */
namespace ZalviRel.Core.Diagnostics.SelfTests;

public sealed record SelfTestReport
{
    public IReadOnlyList<SelfTestStep> Steps { get; init; } = Array.Empty<SelfTestStep>();

    /// <summary>
    /// Any status but Failed passes, and an empty Steps list counts as succeeded, since All is true
    /// on an empty sequence.
    /// </summary>
    public bool Succeeded => Steps.All(step => step.Status != SelfTestStatus.Failed);
}

public sealed record SelfTestStep
{
    public required SelfTestStepKind Kind { get; init; }

    public required SelfTestStatus Status { get; init; }

    public required string Message { get; init; }

    public required TimeSpan Duration { get; init; }

    public IReadOnlyList<string> UncoveredExtensions { get; init; } = Array.Empty<string>();
}
