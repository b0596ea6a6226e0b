namespace ZalviRel.Core.Ingest.Relocation;

/// <summary>
/// What actually happened. Nothing is printed as done here: a failed verification
/// leaves <see cref="Applied"/> false and says which files did not verify.
/// </summary>
public sealed record RootRelocationResult(
    int Files,
    long Bytes,
    IReadOnlyList<string> Failures,
    bool Cancelled,
    bool Applied,
    RootRelocationRefusal Refusal = RootRelocationRefusal.None);
