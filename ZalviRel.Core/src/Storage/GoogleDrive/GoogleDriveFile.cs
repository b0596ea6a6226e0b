/*
 * Holds a Google Drive file's id, name and size in bytes.
 */
namespace ZalviRel.Core.Storage.GoogleDrive;

public sealed record GoogleDriveFile(string Id, string Name, long SizeBytes);
