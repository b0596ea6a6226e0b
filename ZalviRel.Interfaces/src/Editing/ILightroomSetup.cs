using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Results;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// Installs or replaces a Lightroom template only by physically adopting a strict bundle: no
/// separate executable files and no guessed developer layout.
/// </summary>
public interface ILightroomSetup
{
    /// <summary>
    /// The administrator-managed root that the next GET inventories.
    /// </summary>
    string TemplateFolder {get;}

    /// <summary>
    /// Lists each child folder containing exactly one .lightroom bundle, decodes its exposed XMP zalviRelEditingSetup
    /// settings, and reports whether the zip or outer SHA-256 has drifted since download.
    /// Read-only: missing or malformed state warms the cache, but GET returns this request's
    /// truthful observations and never writes metadata or claims authoritative drift.
    /// </summary>
    Task<LightroomTemplate> GetTemplateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports exactly one bundle's top-level file children into the selected top-level child, clearing and
    /// transactionally replacing only the bounded bundle-owned paths declared by the previous XMP.
    /// Conflicting whole-file or numeric-child owners, ambiguous paths, or ancestor replacements fail after
    /// preserving the target; corruption-marker-only baselines adopt with durable XMP rejections. Import-scan
    /// config is adopted only in two complete baselines after this bundle has no import-scanner extension.
    /// </summary>
    Task<LightroomTemplateResult> AdoptTemplateAsync(CancellationToken cancellationToken = default);
    /// <summary>True when Lightroom Classic has at least one visible top-level window.</summary>
    bool IsLightroomRunning();
    /// <summary>Rewrites explicit visible first-run relaunch dialogs and never starts Lightroom.</summary>
    LightroomPromptResult DisableRelaunchPrompt();
}
