/*
 * Renders a sign-in card by hand on a RenderTreeBuilder: a title, an EditForm whose child content
 * is drawn by BuildForm, and an invitation hint. The two inputs write straight into private
 * fields, and a valid submit runs SubmitAsync. SubmitAsync asks the authentication provider to
 * sign in and turns a failed outcome into localized text in _error, with exception text in
 * _detail. BuildForm shows those messages on the next render, and _busy greys out the button while
 * an attempt is running.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ZalviRel.Desktop.Auth;
using ZalviRel.UI.Localization;

namespace ZalviRel.Desktop.Components;

/// <summary>
/// Signs an invited user in with their own email address and password.
/// </summary>
public class LoginView : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private DesktopAuthenticationStateProvider Authentication { get; set; } = default!;

    private string _email = string.Empty;
    private string _password = string.Empty;
    private string? _error;
    // The exception's own message when the failure was unexpected; null for
    // the anticipated failures below, which already say what happened.
    private string? _detail;
    /// <summary>
    /// True from the start of SubmitAsync until its finally block, and while true the submit button
    /// is disabled.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants at each call so the renderer's diff can match
        // frames between renders; each one must stay unique and in order within its method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-shell");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");

        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "login-title");
        builder.AddContent(6, L["Login_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenComponent<EditForm>(8);
        // The component passes itself as the form's model, so the EditForm has a model without any
        // separate class.
        builder.AddComponentParameter(9, nameof(EditForm.Model), this);
        builder.AddComponentParameter(10, nameof(EditForm.OnValidSubmit), EventCallback.Factory.Create<EditContext>(this, SubmitAsync));
        builder.AddComponentParameter(11, "class", "login-form");
        // The EditContext argument is unused; the lambda just returns BuildForm as the form's
        // content.
        builder.AddComponentParameter(12, nameof(EditForm.ChildContent), (RenderFragment<EditContext>)(context => BuildForm));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "form-hint login-note");
        builder.AddContent(16, L["Login_InviteHint"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", "email");
        builder.AddContent(4, L["Login_EmailLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenComponent<InputText>(6);
        builder.AddComponentParameter(7, "id", "email");
        builder.AddComponentParameter(8, "type", "email");
        builder.AddComponentParameter(9, "autocomplete", "username");
        builder.AddComponentParameter(10, nameof(InputText.Value), _email);
        // Each keystroke binding writes the new text back into _email, and that field is what
        // SubmitAsync sends.
        builder.AddComponentParameter(11, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string>(this, value => _email = value));
        // The expression names the bound field so InputText can identify it within the form's edit
        // context.
        builder.AddComponentParameter(12, nameof(InputText.ValueExpression), (Expression<Func<string>>)(() => _email));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "login-field");
        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "for", "password");
        builder.AddContent(18, L["Login_PasswordLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenComponent<InputText>(20);
        builder.AddComponentParameter(21, "id", "password");
        builder.AddComponentParameter(22, "type", "password");
        builder.AddComponentParameter(23, "autocomplete", "current-password");
        builder.AddComponentParameter(24, nameof(InputText.Value), _password);
        builder.AddComponentParameter(25, nameof(InputText.ValueChanged), EventCallback.Factory.Create<string>(this, value => _password = value));
        builder.AddComponentParameter(26, nameof(InputText.ValueExpression), (Expression<Func<string>>)(() => _password));
        builder.CloseComponent();
        builder.CloseElement();

        if (_error is not null)
        {
            // The optional paragraphs keep their own numbers, 27 to 32, so the button keeps 33
            // whether or not they appear.
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "form-error");
            builder.AddContent(29, _error);
            builder.CloseElement();
        }

        if (_detail is not null)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "form-hint");
            builder.AddContent(32, _detail);
            builder.CloseElement();
        }

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "login-submit");
        builder.AddAttribute(35, "type", "submit");
        // For a false boolean, Blazor leaves the attribute out entirely, which re-enables the
        // button.
        builder.AddAttribute(36, "disabled", _busy);
        builder.AddContent(37, L["Login_Submit"].Value);
        builder.CloseElement();
    }

    private async Task SubmitAsync()
    {
        // Clearing the old messages before the first await means the render that follows the
        // synchronous part already shows a disabled button and no stale error.
        _busy = true;
        _error = null;
        _detail = null;
        try
        {
            var outcome = await Authentication.SignInAsync(_email, _password);
            // On success nothing is set here, but the finally block still clears _busy and the
            // password.
            if (outcome == DesktopSignInError.None) return;

            // Any outcome that is not listed, including future ones, falls back to the
            // invalid-credentials message. Each LocalizedString becomes its text through implicit
            // conversion.
            _error = outcome switch
            {
                DesktopSignInError.EmailNotConfirmed => L["Login_EmailNotConfirmed"],
                DesktopSignInError.ProviderUnreachable => L["Login_ProviderUnreachable"],
                DesktopSignInError.NotConfigured => L["Login_NotConfigured"],
                DesktopSignInError.NotInvited => L["Login_NotInvited"],
                DesktopSignInError.Deactivated => L["Login_Deactivated"],
                _ => L["Login_InvalidCredentials"],
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A bug in sign-in must reach the user rather than leaving them
            // staring at nothing, and the message makes it reportable.
            _error = L["Login_UnexpectedError"];
            // The raw message is rendered under the localized error as a hint line.
            _detail = ex.Message;
        }
        finally
        {
            // Cancellation is not caught, so it propagates, but this still runs and re-enables the
            // button.
            _busy = false;

            // Kept only as far as the attempt.
            _password = string.Empty;
        }
    }
}
