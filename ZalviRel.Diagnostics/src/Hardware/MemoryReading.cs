/*
 * Pairs total and available memory byte counts, either of which may be null.
 */
namespace ZalviRel.Diagnostics.Hardware;

public sealed record MemoryReading(long? TotalBytes, long? AvailableBytes);
