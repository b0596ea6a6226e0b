/*
 * Loads publishing-related settings from the settings repository by string keys, shows them in
 * four cards (portfolio, credits, legal, notifications) and saves each card separately. Each text
 * box edits a raw field, and each card compares its current values, passed through
 * SettingsFields.Trimmed, with a snapshot taken at load or at the last save. The Save button stays
 * disabled while they match. The render tree is built by hand, and each card and field sits in its
 * own region so that their sequence numbers can restart at zero.
 */
using BlazorBlueprint.Components;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ZalviRel.UI.Pages.Setup;

[Authorize(Policy = "catalog-administration")]
[Layout(typeof(Layout.SettingsLayout))]
[Route("/settings/publishing")]
public class SettingsPublishing : ComponentBase
{
    [Inject] private ISettingsRepository Repository { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Set only after every setting has been read; until then BuildRenderTree renders the header
    /// and a loading indicator and nothing that reads the snapshots.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Raw text bound to the inputs, updated as the user types; a null from the repository becomes
    /// an empty string so inputs and comparisons never see null.
    /// </summary>
    private string _portfolioStudioName = string.Empty;
    private string _portfolioLogoUrl = string.Empty;
    private string _portfolioAbout = string.Empty;
    private string _portfolioWatermarkPath = string.Empty;
    private string _creditsCreator = string.Empty;
    private string _creditsCopyright = string.Empty;
    private string _creditsContact = string.Empty;
    private string _legalAddress = string.Empty;
    private string _legalContact = string.Empty;
    private string _legalRepresentative = string.Empty;
    private string _legalVatId = string.Empty;
    private string _legalPrivacy = string.Empty;
    private string _notificationEmail = string.Empty;
    /// <summary>
    /// Snapshots of the normalised values last loaded or saved; they remain unassigned until
    /// OnInitializedAsync runs, which is safe only because rendering returns early while _loaded is
    /// false.
    /// </summary>
    private PortfolioForm _portfolioSaved;
    private CreditsForm _creditsSaved;
    private LegalForm _legalSaved;
    private string _notificationEmailSaved = string.Empty;

    /// <summary>
    /// Rebuilt on every access, so each comparison in BuildRenderTree sees the latest typed text;
    /// differences that SettingsFields.Trimmed removes do not count as unsaved changes.
    /// </summary>
    private PortfolioForm PortfolioValues => new(
        SettingsFields.Trimmed(_portfolioStudioName),
        SettingsFields.Trimmed(_portfolioLogoUrl),
        SettingsFields.Trimmed(_portfolioAbout),
        SettingsFields.Trimmed(_portfolioWatermarkPath));

    private CreditsForm CreditsValues => new(
        SettingsFields.Trimmed(_creditsCreator),
        SettingsFields.Trimmed(_creditsCopyright),
        SettingsFields.Trimmed(_creditsContact));

    private LegalForm LegalValues => new(
        SettingsFields.Trimmed(_legalAddress),
        SettingsFields.Trimmed(_legalContact),
        SettingsFields.Trimmed(_legalRepresentative),
        SettingsFields.Trimmed(_legalVatId),
        SettingsFields.Trimmed(_legalPrivacy));

    private string NotificationEmail => SettingsFields.Trimmed(_notificationEmail);

    /// <summary>
    /// Reads run one after another, and each group's snapshot is taken right after its fields are
    /// filled, so every card starts with current equal to saved and its Save button disabled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Keys here must match the ones written by the save methods, or a saved value would not
        // reappear on the next load.
        _portfolioStudioName = await Repository.GetValueAsync("PortfolioStudioName") ?? string.Empty;
        _portfolioLogoUrl = await Repository.GetValueAsync("PortfolioLogoUrl") ?? string.Empty;
        _portfolioAbout = await Repository.GetValueAsync("PortfolioAboutText") ?? string.Empty;
        _portfolioWatermarkPath = await Repository.GetValueAsync("PortfolioWatermarkPath") ?? string.Empty;
        _portfolioSaved = PortfolioValues;

        _creditsCreator = await Repository.GetValueAsync("PublishingCreator") ?? string.Empty;
        _creditsCopyright = await Repository.GetValueAsync("PublishingCopyright") ?? string.Empty;
        _creditsContact = await Repository.GetValueAsync("PublishingContact") ?? string.Empty;
        _creditsSaved = CreditsValues;

        _legalAddress = await Repository.GetValueAsync("PortfolioImprintAddress") ?? string.Empty;
        _legalContact = await Repository.GetValueAsync("PortfolioImprintContact") ?? string.Empty;
        _legalRepresentative = await Repository.GetValueAsync("PortfolioImprintRepresentative") ?? string.Empty;
        _legalVatId = await Repository.GetValueAsync("PortfolioImprintVatId") ?? string.Empty;
        _legalPrivacy = await Repository.GetValueAsync("PortfolioPrivacyText") ?? string.Empty;
        _legalSaved = LegalValues;

        _notificationEmail = await Repository.GetValueAsync("NotificationEmail") ?? string.Empty;
        _notificationEmailSaved = NotificationEmail;

        _loaded = true;
    }

    /// <summary>
    /// Writes the portfolio keys in order, then records the written values as the new snapshot.
    /// </summary>
    private async Task SavePortfolioAsync()
    {
        // Captured once so the values written and the snapshot stored are identical even if the
        // user keeps typing during the awaits.
        var form = PortfolioValues;
        await Repository.SetValueAsync("PortfolioStudioName", form.StudioName);
        await Repository.SetValueAsync("PortfolioLogoUrl", form.LogoUrl);
        await Repository.SetValueAsync("PortfolioAboutText", form.About);
        await Repository.SetValueAsync("PortfolioWatermarkPath", form.WatermarkPath);
        // Reached only if every write returned; if one throws, earlier keys are already stored but
        // the snapshot and toast are skipped, so the button stays enabled.
        _portfolioSaved = form;
        Toasts.Success(L["Settings_Saved"], L["Settings_PortfolioTitle"]);
    }

    private async Task SaveCreditsAsync()
    {
        var form = CreditsValues;
        await Repository.SetValueAsync("PublishingCreator", form.Creator);
        await Repository.SetValueAsync("PublishingCopyright", form.Copyright);
        await Repository.SetValueAsync("PublishingContact", form.Contact);
        _creditsSaved = form;
        Toasts.Success(L["Settings_Saved"], L["Settings_CreditsTitle"]);
    }

    private async Task SaveLegalAsync()
    {
        var form = LegalValues;
        await Repository.SetValueAsync("PortfolioImprintAddress", form.Address);
        await Repository.SetValueAsync("PortfolioImprintContact", form.Contact);
        await Repository.SetValueAsync("PortfolioImprintRepresentative", form.Representative);
        await Repository.SetValueAsync("PortfolioImprintVatId", form.VatId);
        await Repository.SetValueAsync("PortfolioPrivacyText", form.Privacy);
        _legalSaved = form;
        Toasts.Success(L["Settings_Saved"], L["Settings_LegalTitle"]);
    }

    /// <summary>
    /// A single value needs no record; the normalised string itself serves as the snapshot.
    /// </summary>
    private async Task SaveNotificationsAsync()
    {
        var value = NotificationEmail;
        await Repository.SetValueAsync("NotificationEmail", value);
        _notificationEmailSaved = value;
        Toasts.Success(L["Settings_Saved"], L["Settings_NotificationsTitle"]);
    }

    /// <summary>
    /// The header always renders; the cards are added only once loading has finished, each with a
    /// fixed sequence number 3 to 6.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionHeader>(0);
        builder.AddComponentParameter(1, "TitleKey", "Settings_SectionPublishing");
        builder.CloseComponent();

        if (!_loaded)
        {
            builder.OpenComponent<LoadingIndicator>(2);
            builder.CloseComponent();
            return;
        }

        RenderCard(builder, 3, "Settings_PortfolioTitle", "Settings_PortfolioHint", fields =>
        {
            RenderField<BbInput>(fields, 0, "portfolio-studio-name", "Settings_PortfolioStudioNameLabel",
                _portfolioStudioName, v => _portfolioStudioName = v, () => _portfolioStudioName);
            RenderField<BbInput>(fields, 1, "portfolio-logo-url", "Settings_PortfolioLogoUrlLabel",
                _portfolioLogoUrl, v => _portfolioLogoUrl = v, () => _portfolioLogoUrl, "Settings_PortfolioLogoUrlHint");
            RenderField<BbTextarea>(fields, 2, "portfolio-about", "Settings_PortfolioAboutLabel",
                _portfolioAbout, v => _portfolioAbout = v, () => _portfolioAbout, "Settings_PortfolioAboutHint");
            RenderField<BbInput>(fields, 3, "portfolio-watermark", "Settings_PortfolioWatermarkLabel",
                _portfolioWatermarkPath, v => _portfolioWatermarkPath = v, () => _portfolioWatermarkPath, "Settings_PortfolioWatermarkHint");
        }, SavePortfolioAsync, PortfolioValues == _portfolioSaved);

        RenderCard(builder, 4, "Settings_CreditsTitle", "Settings_CreditsHint", fields =>
        {
            RenderField<BbInput>(fields, 0, "credits-creator", "Settings_CreditsCreatorLabel",
                _creditsCreator, v => _creditsCreator = v, () => _creditsCreator);
            RenderField<BbInput>(fields, 1, "credits-copyright", "Settings_CreditsCopyrightLabel",
                _creditsCopyright, v => _creditsCopyright = v, () => _creditsCopyright);
            RenderField<BbInput>(fields, 2, "credits-contact", "Settings_CreditsContactLabel",
                _creditsContact, v => _creditsContact = v, () => _creditsContact, "Settings_CreditsAlreadyPublishedHint");
        }, SaveCreditsAsync, CreditsValues == _creditsSaved);

        RenderCard(builder, 5, "Settings_LegalTitle", "Settings_LegalHint", fields =>
        {
            RenderField<BbTextarea>(fields, 0, "legal-address", "Settings_LegalAddressLabel",
                _legalAddress, v => _legalAddress = v, () => _legalAddress);
            RenderField<BbInput>(fields, 1, "legal-contact", "Settings_LegalContactLabel",
                _legalContact, v => _legalContact = v, () => _legalContact, "Settings_LegalContactHint");
            RenderField<BbInput>(fields, 2, "legal-representative", "Settings_LegalRepresentativeLabel",
                _legalRepresentative, v => _legalRepresentative = v, () => _legalRepresentative, "Settings_LegalRepresentativeHint");
            RenderField<BbInput>(fields, 3, "legal-vat-id", "Settings_LegalVatIdLabel",
                _legalVatId, v => _legalVatId = v, () => _legalVatId);
            RenderField<BbTextarea>(fields, 4, "legal-privacy", "Settings_LegalPrivacyLabel",
                _legalPrivacy, v => _legalPrivacy = v, () => _legalPrivacy, "Settings_LegalPrivacyHint");
        }, SaveLegalAsync, LegalValues == _legalSaved);

        RenderCard(builder, 6, "Settings_NotificationsTitle", "Settings_NotificationsHint", fields =>
        {
            RenderField<BbInput>(fields, 0, "notification-email", "Settings_NotificationEmailLabel",
                _notificationEmail, v => _notificationEmail = v, () => _notificationEmail, "Settings_NotificationEmailHint");
        }, SaveNotificationsAsync, string.Equals(NotificationEmail, _notificationEmailSaved, StringComparison.Ordinal));
    }

    /// <summary>
    /// Resolves a localisation key to its display text for headings, labels, hints and the Save
    /// caption.
    /// </summary>
    private string Text(string key) => L[key].Value;

    /// <summary>
    /// Builds one card: title, hint paragraph followed by the caller's fields, and a footer Save
    /// button wired to onSave and disabled by saveDisabled.
    /// </summary>
    private void RenderCard(RenderTreeBuilder builder, int sequence, string titleKey, string hintKey,
        RenderFragment fields, Func<Task> onSave, bool saveDisabled)
    {
        // The region gives the card its own sequence-number space, so the constants 0 to 5 inside
        // do not collide with other cards.
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "max-w-xl");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(0);
            card.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(0);
                header.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Text(titleKey))));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                // RenderHint consumes sequence numbers 0, 1 and 2 here, which is why the fields
                // fragment is added at 3.
                RenderHint(content, 0, hintKey);
                content.AddContent(3, fields);
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(0);
                // Created with this component as receiver, so after the save task completes the
                // page re-renders and the button picks up the new snapshot.
                footer.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onSave));
                footer.AddComponentParameter(2, "Disabled", saveDisabled);
                footer.AddAttribute(3, "ChildContent", (RenderFragment)(button => button.AddContent(0, Text("Action_Save"))));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled input of any component type that accepts Id, UpdateTiming, Value,
    /// ValueChanged and ValueExpression parameters; a type lacking one of these fails when Blazor
    /// assigns parameters.
    /// </summary>
    private void RenderField<TInput>(RenderTreeBuilder builder, int sequence, string id, string labelKey,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression, string? hintKey = null)
        where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");

        builder.OpenComponent<BbLabel>(2);
        // Links the label to the input through the shared id passed to both.
        builder.AddComponentParameter(3, "For", id);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(0, Text(labelKey))));
        builder.CloseComponent();

        builder.OpenComponent<TInput>(5);
        builder.AddComponentParameter(6, "Id", id);
        builder.AddComponentParameter(7, "UpdateTiming", default(UpdateTiming));
        builder.AddComponentParameter(8, "Value", value);
        // The setter updates the raw field, and because this component is the receiver, the page
        // re-renders so the card's Save state refreshes as the user types.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        // Passed with Value and ValueChanged as the binding triple that input components use to
        // identify the bound member.
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();

        // The hint starts at 11 so its three sequence numbers (11 to 13) stay clear of the label
        // and input, which use 2 to 10.
        if (hintKey is not null)
        {
            RenderHint(builder, 11, hintKey);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes a paragraph using sequence, sequence + 1 and sequence + 2; callers must leave those
    /// three numbers free in the same region.
    /// </summary>
    private void RenderHint(RenderTreeBuilder builder, int sequence, string hintKey)
    {
        builder.OpenElement(sequence, "p");
        builder.AddAttribute(sequence + 1, "class", "form-hint");
        builder.AddContent(sequence + 2, Text(hintKey));
        builder.CloseElement();
    }

    /// <summary>
    /// Records supply the value equality that the Save-button checks depend on; adding a field to a
    /// form means adding it here, to the matching values property, to the load and to the save.
    /// </summary>
    private sealed record PortfolioForm(string StudioName, string LogoUrl, string About, string WatermarkPath);
    private sealed record CreditsForm(string Creator, string Copyright, string Contact);
    private sealed record LegalForm(string Address, string Contact, string Representative, string VatId, string Privacy);
}
