/*
 * A page for catalog administrators that starts a self-test run and shows each step as it is
 * reported, followed by an overall verdict. Clicking the button calls RunAsync, which clears
 * earlier results, hands a progress callback to the self-test service and stores the report it
 * returns. Each reported step is appended to _steps and re-renders the page, so the list grows
 * while the run is still going. The _running flag disables the button and blocks a second run
 * until the service call ends, whether it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BlazorBlueprint.Components;
using ZalviRel.Core.Diagnostics.SelfTests;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Administration;

[Authorize(Policy = "catalog-administration")]
[Route("/selftest")]
public class SelfTest : ComponentBase
{
    /// <summary>
    /// Steps in the order they arrive; they are added only on the component's context through
    /// InvokeAsync and cleared when a new run starts.
    /// </summary>
    private readonly List<SelfTestStep> _steps = new();
    /// <summary>
    /// Null until a run completes, and reset at the start of each run so an old verdict never shows
    /// beside new steps.
    /// </summary>
    private SelfTestReport? _report;
    private bool _running;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ISelfTestService Service { get; set; } = null!;

    private async Task RunAsync()
    {
        // Stops a second click that lands before the re-render has disabled the button.
        if (_running) { return; }
        _running = true;
        _report = null;
        _steps.Clear();
        try
        {
            // Steps arrive from the background self-test task. Reporting must
            // be marshalled onto this component's own context: StateHasChanged
            // outside a renderer sync context fails and kills the task before
            // it finishes.
            var progress = new Progress<SelfTestStep>(step => InvokeAsync(() =>
            {
                _steps.Add(step);
                StateHasChanged();
            }));
            // If the service throws, _report stays null, the finally block clears _running, and
            // the exception goes on to the click callback.
            _report = await Service.RunAsync(progress);
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Builds a resource key from the enum name, e.g. a value Foo gives "SelfTest_Step_Foo", so
    /// each enum value needs a matching entry in Strings.
    /// </summary>
    private static string StepKey(SelfTestStepKind kind) => $"SelfTest_Step_{kind}";
    private static string StatusKey(SelfTestStatus status) => $"SelfTest_Status_{status}";

    /// <summary>
    /// Passed and Failed get their own badge styles; any other status falls back to Secondary.
    /// </summary>
    private static BlazorBlueprint.Components.BadgeVariant StatusVariant(SelfTestStatus status) => status switch
    {
        SelfTestStatus.Passed => BlazorBlueprint.Components.BadgeVariant.Default,
        SelfTestStatus.Failed => BlazorBlueprint.Components.BadgeVariant.Destructive,
        _ => BlazorBlueprint.Components.BadgeVariant.Secondary
    };

    /// <summary>
    /// Shows seconds with one decimal in the current culture, e.g. 2.46 seconds gives "2.5 s", or
    /// "2,5 s" where a comma is the decimal separator.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{duration.TotalSeconds:0.0} s");

    /// <summary>
    /// The same sequence numbers repeat for every step in the loop because they identify positions
    /// in this method, not items; the renderer diffs by them, so keep each one fixed to its call
    /// when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The localized page name is the single argument of the shared PageTitle_Format pattern.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["SelfTest_Title"].Value].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["SelfTest_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");
        builder.OpenComponent<BbButton>(11);
        // The callback targets this component, so it re-renders after RunAsync finishes, which
        // turns the label back to Run.
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        builder.AddComponentParameter(13, "Disabled", _running);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(label =>
            label.AddContent(15, _running ? L["SelfTest_Running"].Value : L["SelfTest_Run"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "form-hint");
        builder.AddContent(19, L["SelfTest_Intro"].Value);
        builder.CloseElement();

        // The list is left out entirely until the first step arrives.
        if (_steps.Count > 0)
        {
            builder.OpenElement(20, "ul");
            builder.AddAttribute(21, "class", "detail-list mt-6");
            foreach (var step in _steps)
            {
                builder.OpenElement(22, "li");
                builder.OpenElement(23, "span");
                builder.AddContent(24, L[StepKey(step.Kind)].Value);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n                    ");
                builder.OpenComponent<BbBadge>(26);
                builder.AddComponentParameter(27, "Variant", StatusVariant(step.Status));
                builder.AddAttribute(28, "ChildContent", (RenderFragment)(badge =>
                    badge.AddContent(29, L[StatusKey(step.Status)].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(30, "\n                    ");
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "asset-sub");
                builder.AddContent(33, step.Message);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                    ");
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "asset-sub");
                builder.AddContent(37, FormatDuration(step.Duration));
                builder.CloseElement();
                builder.CloseElement();

                // Extensions the step did not cover get an extra list item under it, joined with
                // commas into the SelfTest_Uncovered message.
                if (step.UncoveredExtensions.Count > 0)
                {
                    builder.OpenElement(38, "li");
                    builder.AddAttribute(39, "class", "asset-sub");
                    builder.AddContent(40, L["SelfTest_Uncovered", string.Join(", ", step.UncoveredExtensions)].Value);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // Read into a local once, so the null check and both uses below see the same report.
        var report = _report;
        if (report is not null)
        {
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", report.Succeeded ? "form-hint" : "form-error");
            builder.AddContent(43, report.Succeeded ? L["SelfTest_Succeeded"].Value : L["SelfTest_Failed"].Value);
            builder.CloseElement();
        }

        // Closes the admin-page div opened at the top.
        builder.CloseElement();
    }
}
