using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Ingest.Scan;

/// <summary>
/// One file found under an external card/folder selected for ingest.
///
/// The scanner does not decide import-vs-archive — that is the asset workspace's
/// job (a RAW+JPEG pair becomes one asset with two representations). This is
/// just the discovery unit: what is there, how big, what kind.
/// </summary>
/// <param name="HasSidecars">True when the scan noticed sidecar files belonging to this file.</param>
public sealed record IngestSourceFile(
    string SourcePath,
    string FileName,
    long SizeBytes,
    AssetMediaType MediaType,
    bool HasSidecars = false);
