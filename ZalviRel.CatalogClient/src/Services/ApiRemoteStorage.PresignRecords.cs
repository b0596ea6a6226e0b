using System.Buffers;
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ZalviRel.CatalogClient.Services;

public sealed partial class ApiRemoteStorage
{
    /// <summary>
    /// Posted to the presign and multipart-start routes: the object's key,
    /// its size and the checksum of its bytes.
    /// </summary>
    private sealed record UploadRequest(string Key, long SizeBytes, string ChecksumSha256);

    /// <summary>
    /// What the multipart-start route answers: the upload's id.
    /// </summary>
    private sealed record StartedUpload(string UploadId);

    /// <summary>
    /// Part numbers start at 1; the answer maps each of them to its signed address.
    /// </summary>
    private sealed record PartsRequest(string Key, string UploadId, PartRequest[] Parts);

    private sealed record PartRequest(int PartNumber, string ChecksumSha256);

    private sealed record CompleteRequest(string Key, string UploadId, FinishedPart[] Parts);

    /// <summary>
    /// Sent back in part order, with the ETag the bucket returned for each part.
    /// </summary>
    private sealed record FinishedPart(int PartNumber, string ETag, string ChecksumSha256);

    private sealed record AbortRequest(string Key, string UploadId);
}
