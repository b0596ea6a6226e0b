namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Where a device host, asked to resolve a project by name, found it: the project's name,
/// the shooting's folder (ShootFolder = RenderCache.ShootingRoot(root, project-<id>) — the
/// "cache" directory under it is the RenderCache; a checkout cache is a Cache/Media/<name> link to it),
/// and the shooting's CONFIGURED Resolve-render directory (RenderFolder = the Host
/// device's RenderPathRule.Apply(syncRoot, name) — empty when no rule is configured, or when the
/// parent folder could not be found). Both folders share one parent.</summary>
/// <remarks>ShootFolder and RenderFolder always share the same parent directory. RenderFolder
/// is the configured rule's result — it does NOT have to exist yet (a fresh shooting never
/// rendered to it, and the move job creates it first thing); "exists" is a fact the caller
/// checks, never something this record asserts. Empty RenderFolder always means: no rule, or
/// the parent was not found (e.g. the cloud drive is offline).</remarks>
public sealed record ResolveProjectLocation(
    string ProjectName,
    string ShootFolder,
    string RenderFolder);
