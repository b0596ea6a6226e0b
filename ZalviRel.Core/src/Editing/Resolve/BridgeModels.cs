using System.Text.Json;
using ZalviRel.Core.Editing.Resolve.Marks;
using ZalviRel.Core.Editing.Resolve.Proxies;

namespace ZalviRel.Core.Editing.Resolve;

/// <summary>One group of material to import: copies land in a Media Pool folder of this name.</summary>
/// <param name="FilePaths">Managed material files for the batch, e.g. <c>(X)_*</c> or <c>PowerGrade</c>.</param>
public sealed record BridgeBin(string Name, IReadOnlyList<string> FilePaths);

/// <summary>The managed payload sent to the bridge for one ingest batch.</summary>
/// <param name="RenderPresets">
/// Names of existing render presets to add. Optional — the bridge needs none for import; an empty
/// list leaves the project's presets untouched.
/// </param>
public sealed record BridgeRequest(
    string ProjectName,
    IReadOnlyList<BridgeBin> Bins,
    string RenderOutputFolder,
    string? ProjectFilePath = null,
    string? RelinkFolder = null,
    bool ReplaceProject = false,
    bool Show = true,
    IReadOnlyList<ResolveClipMetadata>? Seeds = null,
    bool SeedExisting = false,
    string? MaterialsFolder = null,
    IReadOnlyList<BridgeProxy>? Proxies = null,
    IReadOnlyList<string>? PowerGrades = null,
    IReadOnlyList<string>? RenderPresets = null,
    bool ForRender = false);

/// <summary>A request to open-or-create a DaVinci Resolve project, with no media import.</summary>
public sealed record BridgeExportRequest(string ProjectName, string? ProjectFilePath);

/// <summary>The bridge's reply to an import request.</summary>
public sealed record BridgeResult(
    BridgeStatus Status,
    int ImportedClipCount,
    string Message,
    bool ProjectCreated = false,
    bool ProjectImported = false,
    DateTimeOffset? ProjectModifiedAt = null,
    bool ProjectOpen = false,
    IReadOnlyList<ResolveClipMetadata>? Clips = null,
    JsonElement? Render = null);
