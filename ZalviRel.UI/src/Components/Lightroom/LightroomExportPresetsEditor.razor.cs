/*
 * A Blazor component that shows, edits and stores a list of Lightroom export presets, kept as one
 * serialized value under the settings key "LightroomExportPresets". OnInitializedAsync builds the
 * localized dropdown options and loads the list from the settings repository. New and Edit copy a
 * preset into the private form fields through Load, and SaveAsync parses those fields back into a
 * preset, replacing or appending it by Id. SaveAsync, MakeDefaultAsync and DeleteAsync each change
 * the in-memory list first and then call StoreAsync, which writes the whole list back and shows a
 * success toast.
 */
using System.Globalization;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Editing.Lightroom.Export;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Components.Lightroom;

/// <summary>
/// List of export presets with inline editing.
/// </summary>
public partial class LightroomExportPresetsEditor : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; init; } = null!;
    [Inject] private ToastService Toasts { get; init; } = null!;
    [Inject] private ISettingsRepository Settings { get; init; } = null!;
    /// <summary>
    /// Starts as a one-element list holding the built-in preset, so there is something to render
    /// before the stored list has loaded.
    /// </summary>
    private List<LightroomExportPreset> _presets = [LightroomExportPresets.Builtin];

    /// <summary>
    /// True while the form is open; the fields below hold its working copy, and the list only
    /// changes when SaveAsync runs.
    /// </summary>
    private bool _editing;
    private Guid _id;
    private string _name = string.Empty;
    private LightroomExportFormat _format;
    private LightroomExportColorSpace _colorSpace;
    /// <summary>
    /// Quality and long edge stay as text so that invalid input can sit in the form until SaveAsync
    /// parses it and reports an error.
    /// </summary>
    private string _quality = string.Empty;
    private int _bitDepth;
    private string _longEdge = string.Empty;
    private LightroomExportSharpening _sharpening;
    private LightroomExportSharpeningAmount _amount;
    private LightroomExportMetadata _metadata;
    private bool _removeLocation;
    private string? _error;

    private IReadOnlyList<SelectOption<LightroomExportFormat>> _formatOptions
        = [];

    private IReadOnlyList<SelectOption<LightroomExportColorSpace>> _colorSpaceOptions
        = [];

    private IReadOnlyList<SelectOption<int>> _bitDepthOptions = [];

    private IReadOnlyList<SelectOption<LightroomExportSharpening>> _sharpeningOptions
        = [];

    private IReadOnlyList<SelectOption<LightroomExportSharpeningAmount>>
        _amountOptions = [];

    private IReadOnlyList<SelectOption<LightroomExportMetadata>> _metadataOptions
        = [];

    /// <inheritdoc/>
    protected override async Task OnInitializedAsync()
    {
        // Only JPEG and TIFF are offered, with fixed labels, while the other option lists are
        // built from every enum value.
        _formatOptions =
        [
            new SelectOption<LightroomExportFormat>(
                LightroomExportFormat.Jpeg, "JPEG"),
            new SelectOption<LightroomExportFormat>(
                LightroomExportFormat.Tiff, "TIFF"),
        ];
        _colorSpaceOptions =
        [
            .. Enum.GetValues<LightroomExportColorSpace>()
                .Select(space => new SelectOption<LightroomExportColorSpace>(
                    space, ColorSpaceName(space))),
        ];
        _bitDepthOptions =
        [
            new SelectOption<int>(8, L["ExportPreset_BitDepthFormat", 8].Value),
            new SelectOption<int>(
                16, L["ExportPreset_BitDepthFormat", 16].Value),
        ];
        // Resource keys are built from the enum member name, as in
        // ExportPreset_Sharpening_{value}, so each new enum member needs a matching string.
        _sharpeningOptions =
        [
            .. Enum.GetValues<LightroomExportSharpening>()
                .Select(value => new SelectOption<LightroomExportSharpening>(
                    value, L[$"ExportPreset_Sharpening_{value}"].Value)),
        ];
        _amountOptions =
        [
            .. Enum.GetValues<LightroomExportSharpeningAmount>()
                .Select(value => new SelectOption<
                    LightroomExportSharpeningAmount>(
                    value, L[$"ExportPreset_SharpeningAmount_{value}"].Value)),
        ];
        _metadataOptions =
        [
            .. Enum.GetValues<LightroomExportMetadata>()
                .Select(value => new SelectOption<LightroomExportMetadata>(
                    value, L[$"ExportPreset_Metadata_{value}"].Value)),
        ];

        var json = await Settings.GetValueAsync(
            "LightroomExportPresets");
        // Copied into a List because the edit methods change it in place.
        _presets = [.. LightroomExportPresets.Parse(json)];
    }

    /// <summary>
    /// Joins four parts with " · ": format, color space, then JPEG quality or the TIFF bit-depth
    /// label, then the long-edge label or the full-size text. A JPEG in Adobe RGB at quality 85
    /// with a long edge of 2048 becomes "JPEG · Adobe RGB · 85 · " plus the formatted long-edge
    /// text.
    /// </summary>
    private string Summary(LightroomExportPreset preset)
        => string.Join(
            " · ",
            preset.Format == LightroomExportFormat.Jpeg ? "JPEG" : "TIFF",
            ColorSpaceName(preset.ColorSpace),
            preset.Format == LightroomExportFormat.Jpeg
                ? preset.JpegQuality.ToString(CultureInfo.CurrentCulture)
                : L["ExportPreset_BitDepthFormat", preset.TiffBitDepth].Value,
            preset.LongEdge is { } longEdge
                ? L["ExportPreset_LongEdgeFormat", longEdge].Value
                : L["ExportPreset_FullSize"].Value);

    /// <summary>
    /// Any value other than AdobeRgb and DisplayP3 shows as "sRGB".
    /// </summary>
    private static string ColorSpaceName(LightroomExportColorSpace space)
        => space switch
        {
            LightroomExportColorSpace.AdobeRgb => "Adobe RGB",
            LightroomExportColorSpace.DisplayP3 => "Display P3",
            _ => "sRGB",
        };

    private void New()
    {
        // Seed the editor from the built-in preset, as a fresh, unsaved preset.
        Load(LightroomExportPresets.Builtin with { Id = Guid.CreateVersion7(), Name = string.Empty });
    }

    private void Edit(LightroomExportPreset preset) => Load(preset);

    /// <summary>
    /// Numbers are written with the invariant culture, so SaveAsync's invariant parse reads them
    /// back unchanged; a null long edge becomes empty text.
    /// </summary>
    private void Load(LightroomExportPreset preset)
    {
        _editing = true;
        _error = null;
        _id = preset.Id;
        _name = preset.Name;
        _format = preset.Format;
        _colorSpace = preset.ColorSpace;
        _quality = preset.JpegQuality.ToString(CultureInfo.InvariantCulture);
        _bitDepth = preset.TiffBitDepth;
        _longEdge = preset.LongEdge?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _sharpening = preset.Sharpening;
        _amount = preset.SharpeningAmount;
        _metadata = preset.Metadata;
        _removeLocation = preset.RemoveLocation;
    }

    /// <summary>
    /// Closes the form without touching the list, which drops any unsaved edits.
    /// </summary>
    private void Cancel()
    {
        _editing = false;
        _error = null;
    }

    private async Task SaveAsync()
    {
        // Quality must be a whole number from 0 to 100 inclusive, and it is checked even when the
        // format is TIFF; "101" and "abc" both fail here.
        if (!int.TryParse(
                _quality,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var quality)
            || quality < 0 || quality > 100)
        {
            _error = L["ExportPreset_QualityInvalid"].Value;
            return;
        }

        int? longEdge = null;
        // Blank or whitespace text means no long-edge limit (null); otherwise the text must be a
        // positive integer, so "0" is rejected.
        if (!string.IsNullOrWhiteSpace(_longEdge))
        {
            if (!int.TryParse(
                    _longEdge,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var edge)
                || edge <= 0)
            {
                _error = L["ExportPreset_LongEdgeInvalid"].Value;
                return;
            }

            longEdge = edge;
        }

        // A blank name is replaced with the localized new-preset name, and any other name is
        // trimmed.
        var preset = new LightroomExportPreset(
            _id,
            string.IsNullOrWhiteSpace(_name)
                ? L["ExportPresets_New"].Value
                : _name.Trim(),
            _format,
            _colorSpace,
            quality,
            _bitDepth,
            longEdge,
            _sharpening,
            _amount,
            _metadata,
            _removeLocation);

        // New gives the preset a fresh Id, so it is appended; Edit keeps the Id, so the preset is
        // replaced at its current position.
        var index = _presets.FindIndex(existing => existing.Id == _id);
        if (index < 0)
        {
            _presets.Add(preset);
        }
        else
        {
            _presets[index] = preset;
        }

        _editing = false;
        _error = null;
        await StoreAsync();
    }

    private async Task MakeDefaultAsync(LightroomExportPreset preset)
    {
        // Moves the preset to index 0, the front of the stored list.
        _presets.Remove(preset);
        _presets.Insert(0, preset);
        await StoreAsync();
    }

    private async Task DeleteAsync(LightroomExportPreset preset)
    {
        // The last remaining preset can't be deleted, so this method never leaves the list empty.
        if (_presets.Count <= 1)
        {
            return;
        }

        // The list is stored only when the preset was actually found and removed.
        if (_presets.Remove(preset))
        {
            await StoreAsync();
        }
    }

    /// <summary>
    /// Overwrites the stored value with the whole current list, under the same key that
    /// OnInitializedAsync reads.
    /// </summary>
    private async Task StoreAsync()
    {
        await Settings.SetValueAsync(
            "LightroomExportPresets",
            LightroomExportPresets.Serialize(_presets));
        Toasts.Success(
            L["Settings_Saved"].Value, L["Settings_PhotoEditorTitle"].Value);
    }
}
