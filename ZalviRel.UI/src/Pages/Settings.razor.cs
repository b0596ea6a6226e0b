/*
 * Settings page component that loads five stored string settings from the repository when it
 * starts, keeps them in fields bound to inputs, and writes each group back through its own save
 * handler. The library root and the working root are trimmed, checked to be fully qualified and
 * created on disk before they are saved. A failure is shown as an inline error under the field,
 * and nothing is stored. The tool paths are only trimmed. BuildRenderTree lays out four cards
 * through RenderCard, each body built with RenderField, and each card's button calls the matching
 * save method.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using BlazorBlueprint.Components;
using ZalviRel.Core.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Pages;

/// <summary>
/// Settings page: the library root path, the working root and the FFmpeg and
/// Resolve tool paths. The library default is platform-specific; the working root
/// and the tool paths may be saved blank.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    [Inject]
    private ISettingsRepository Repository { get; set; } = null!;

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    private string _libraryRoot = string.Empty;
    private string _workingRoot = string.Empty;
    /// <summary>
    /// Localized message shown under the library root field; null means no error paragraph is
    /// rendered. Only SaveAsync sets or clears it.
    /// </summary>
    private string? _pathError;
    private string? _workingRootError;

    private string _ffmpegPath = string.Empty;
    private string _resolvePythonPath = string.Empty;
    private string _resolveScriptingApiPath = string.Empty;

    /// <summary>
    /// Disables the library save button while the field is empty or whitespace; SaveAsync still
    /// rechecks the trimmed value, since the button state is only a hint.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_libraryRoot);

    protected override async Task OnInitializedAsync()
    {
        // The default applies only when the repository returns null, so a missing key shows the
        // platform default, while a stored value is shown as is.
        _libraryRoot = await Repository.GetValueAsync("LibraryRoot") ?? IngestDefaults.DefaultLibraryRoot();
        // The working root and tool paths fall back to empty, which their save handlers accept as
        // a valid blank.
        _workingRoot = await Repository.GetValueAsync("WorkingRoot") ?? string.Empty;

        _ffmpegPath = await Repository.GetValueAsync("FfmpegPath") ?? string.Empty;
        _resolvePythonPath = await Repository.GetValueAsync("ResolvePythonPath") ?? string.Empty;
        _resolveScriptingApiPath = await Repository.GetValueAsync("ResolveScriptingApiPath") ?? string.Empty;
    }

    private async Task SaveAsync()
    {
        // Cleared first so that a message from an earlier failed attempt does not outlive a
        // successful one.
        _pathError = null;

        // Trimming means input such as " C:\Lib " is both checked and stored as "C:\Lib".
        var path = _libraryRoot.Trim();

        // The default is meaningless without being absolute: a relative
        // path would resolve against whatever directory the app was launched from.
        if (path.Length == 0 || !Path.IsPathFullyQualified(path))
        {
            _pathError = L["Settings_PathNotAbsolute"];
            return;
        }

        // CreateDirectory does nothing if the directory already exists, so this only fails when
        // the path cannot be created. The four filtered exception types become the localized
        // message, and any other exception propagates.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _pathError = L["Settings_PathNotCreatable"];
            return;
        }

        // Reached only after both checks pass; the field is then replaced with the trimmed value
        // that was stored.
        await Repository.SetValueAsync("LibraryRoot", path);
        _libraryRoot = path;
        Toasts.Success(L["Settings_Saved"], L["Settings_LibraryTitle"]);
    }

    private async Task SaveWorkingRootAsync()
    {
        _workingRootError = null;

        // A blank result skips both checks and stores an empty string, which clears the working
        // root.
        var path = _workingRoot.Trim();

        // Blank is valid.
        if (path.Length > 0)
        {
            if (!Path.IsPathFullyQualified(path))
            {
                _workingRootError = L["Settings_PathNotAbsolute"];
                return;
            }

            try { Directory.CreateDirectory(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _workingRootError = L["Settings_PathNotCreatable"];
                return;
            }
        }

        await Repository.SetValueAsync("WorkingRoot", path);
        _workingRoot = path;
        Toasts.Success(L["Settings_Saved"], L["Settings_WorkingTitle"]);
    }

    private async Task SaveFfmpegAsync()
    {
        // No path checks here; the trimmed value is written back to the field so the input shows
        // exactly what was stored.
        _ffmpegPath = _ffmpegPath.Trim();
        await Repository.SetValueAsync("FfmpegPath", _ffmpegPath);
        Toasts.Success(L["Settings_Saved"], L["Settings_FfmpegTitle"]);
    }

    private async Task SaveResolveAsync()
    {
        _resolvePythonPath = _resolvePythonPath.Trim();
        _resolveScriptingApiPath = _resolveScriptingApiPath.Trim();
        // Both keys are saved by one button and confirmed by a single toast.
        await Repository.SetValueAsync("ResolvePythonPath", _resolvePythonPath);
        await Repository.SetValueAsync("ResolveScriptingApiPath", _resolveScriptingApiPath);
        Toasts.Success(L["Settings_Saved"], L["Settings_ResolveTitle"]);
    }

    /// <summary>
    /// Render tree written by hand; each call site keeps a fixed sequence number so that Blazor's
    /// diffing can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is built from the localized format string, with the localized settings
        // name as its argument.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Settings"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "admin-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, L["Nav_Settings"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Only the library card passes a disabled flag; the others pass null, so their buttons get
        // no Disabled parameter and stay enabled.
        builder.AddContent(9, RenderCard(
            L["Settings_LibraryTitle"],
            RenderField("library-root", L["Settings_LibraryRootLabel"], _libraryRoot,
                value => _libraryRoot = value, () => _libraryRoot, _pathError, L["Settings_LibraryRootHint"]),
            SaveAsync,
            !CanSave));

        builder.AddContent(10, RenderCard(
            L["Settings_WorkingTitle"],
            RenderField("working-root", L["Settings_WorkingRootLabel"], _workingRoot,
                value => _workingRoot = value, () => _workingRoot, _workingRootError, L["Settings_WorkingRootHint"]),
            SaveWorkingRootAsync));

        builder.AddContent(11, RenderCard(
            L["Settings_FfmpegTitle"],
            RenderField("ffmpeg-path", L["Settings_FfmpegPathLabel"], _ffmpegPath,
                value => _ffmpegPath = value, () => _ffmpegPath, null, L["Settings_FfmpegPathHint"]),
            SaveFfmpegAsync));

        // The Resolve card passes an inline fragment holding two fields, numbered 0 and 1 within
        // that fragment's own builder.
        builder.AddContent(12, RenderCard(
            L["Settings_ResolveTitle"],
            body =>
            {
                body.AddContent(0, RenderField("resolve-python-path", L["Settings_ResolvePythonPathLabel"], _resolvePythonPath,
                    value => _resolvePythonPath = value, () => _resolvePythonPath, null, L["Settings_ResolvePythonPathHint"]));
                body.AddContent(1, RenderField("resolve-scripting-api-path", L["Settings_ResolveScriptingApiPathLabel"], _resolveScriptingApiPath,
                    value => _resolveScriptingApiPath = value, () => _resolveScriptingApiPath, null, L["Settings_ResolveScriptingApiPathHint"]));
            },
            SaveResolveAsync));

        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment that places the title in a card header, the body in the content and a
    /// save button in the footer. Sequence numbers restart because each nested fragment renders
    /// with its own builder.
    /// </summary>
    private RenderFragment RenderCard(string title, RenderFragment body, Func<Task> onSave, bool? disabled = null) => card =>
    {
        card.OpenComponent<BbCard>(0);
        card.AddComponentParameter(1, "Class", "mt-6 max-w-xl");
        card.AddAttribute(2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<BbCardHeader>(3);
            inner.AddAttribute(4, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(5);
                header.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, title)));
                header.CloseComponent();
            }));
            inner.CloseComponent();

            inner.OpenComponent<BbCardContent>(8);
            inner.AddAttribute(9, "ChildContent", body);
            inner.CloseComponent();

            inner.OpenComponent<BbCardFooter>(10);
            inner.AddAttribute(11, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(12);
                // Creating the callback with this as receiver makes the page re-render after
                // onSave finishes, so new errors and trimmed values appear.
                footer.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onSave));
                // A null flag leaves the button's own Disabled default in place instead of forcing
                // false.
                if (disabled.HasValue)
                {
                    footer.AddComponentParameter(14, "Disabled", disabled.Value);
                }
                footer.AddAttribute(15, "ChildContent", (RenderFragment)(button => button.AddContent(16, L["Action_Save"].Value)));
                footer.CloseComponent();
            }));
            inner.CloseComponent();
        }));
        card.CloseComponent();
    };

    /// <summary>
    /// Builds one labelled input with an optional error line and a hint. The label's For and the
    /// input's Id share the id, which links the two.
    /// </summary>
    private RenderFragment RenderField(string id, string label, string value, Action<string> setValue,
        Expression<Func<string>> valueExpression, string? error, string hint) => field =>
    {
        field.OpenElement(0, "div");
        field.AddAttribute(1, "class", "form-field");

        field.OpenComponent<BbLabel>(2);
        field.AddComponentParameter(3, "For", id);
        field.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, label)));
        field.CloseComponent();

        field.OpenComponent<BbInput>(6);
        field.AddComponentParameter(7, "Id", id);
        field.AddComponentParameter(8, "Value", value);
        // Value, ValueChanged and ValueExpression together give two-way binding: each change runs
        // setValue, which updates the page field read on the next render.
        field.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        field.AddComponentParameter(10, "ValueExpression", valueExpression);
        field.CloseComponent();

        // With a null error, only the hint follows the input.
        if (error != null)
        {
            field.OpenElement(11, "p");
            field.AddAttribute(12, "class", "form-error");
            field.AddContent(13, error);
            field.CloseElement();
        }

        field.OpenElement(14, "p");
        field.AddAttribute(15, "class", "form-hint");
        field.AddContent(16, hint);
        field.CloseElement();

        field.CloseElement();
    };
}
