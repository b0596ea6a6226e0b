using ZalviRel.Core.Models.Renders;

namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Render order created for a Resolve render, or the export failure that prevented it.</summary>
public sealed record ResolveRenderOrderResult(
    RenderOrder? Order,
    DaVinciResolveExportResult? ExportFailure);
