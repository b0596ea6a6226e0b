using ZalviRel.Core.Enums.Assets;


namespace ZalviRel.Core.Work;

/// <summary>
/// What a host can analyze: one of the operator's analyzers and the model it uses there.
/// </summary>
public sealed record HostAnalyzerDescriptor(AssetAnalysisKind Kind, string ModelKey);
