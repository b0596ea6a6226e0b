namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// How many pending upload rows there are, and their combined size.
/// </summary>
/// <param name="Count">Pending upload rows matched.</param>
/// <param name="Bytes">Their combined size.</param>
public sealed record PendingUploadTotals(int Count, long Bytes);
