namespace ZalviRel.Core.Ingest.Files;

/// <summary>
/// A sidecar that travels with a media file into the library: its extension and where it is now.
/// </summary>
public sealed record IncomingSidecar(string Extension, string SourcePath);
