namespace ZalviRel.Core.Storage.Remote;

/// <summary>One uploaded part of a multipart transfer.</summary>
public sealed record UploadedPart(int PartNumber, string ETag, string? ChecksumSha256 = null);
