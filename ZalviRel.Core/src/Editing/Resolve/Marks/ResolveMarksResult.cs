namespace ZalviRel.Core.Editing.Resolve.Marks;

/// <summary>
/// What comes back from the service's marks endpoints, the reference script's
/// AUTOTAG summary's JSON-shaped twin.
///
/// <see cref="Changes"/> is the total number of mark writes the pass made.
/// <see cref="ErrorDetail"/> is the service's explanation for anything
/// that refused to marry, for the extension's panel.
/// </summary>
public sealed record ResolveMarksResult(
    ResolveMarksStatus Status,
    int Changes,
    string? ErrorDetail);
