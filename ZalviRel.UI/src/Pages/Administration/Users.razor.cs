using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Pages.Setup;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using System.Security.Claims;

namespace ZalviRel.UI.Pages.Administration;

/// <summary>
/// The roster at <c>/users</c>: every person who can operate the instance, and the two things an operator does to one of them — promote or demote, and deactivate or reactivate. Inviting is how one arrives: an email and a role, with no password. When the instance does not manage its own users, this page stands down and only says so.
/// </summary>
[Authorize(Policy = "catalog-administration")]
[Route("/users")]
public class Users : ComponentBase
{
   [Inject]
   private IUserRepository? Repository { get; set; }

   [Inject]
   private AccountAdministration? Accounts { get; set; }

   [Inject]
   private BlazorBlueprint.Components.ToastService? Toasts { get; set; }

   [Inject]
   private IStringLocalizer<Strings> L { get; set; } = default!;

   [CascadingParameter]
   private Task<AuthenticationState>? AuthenticationState { get; set; }

   private IReadOnlyList<User> _users = [];
   private Guid _self;

   private bool _inviting;
   private string _inviteEmail = string.Empty;
   private bool _inviteAsAdmin;
   private string? _inviteError;
   private string? _message;

   /// <summary>
   /// Whether this instance manages its own users at all.
   /// </summary>
   private bool IsLocal => Accounts!.IsLocal;

   /// <summary>
   /// Whether the invite form is supplied enough to send: an email that at least looks like one.
   /// </summary>
   private bool CanInvite => _inviteEmail.Trimmed().Contains('@', StringComparison.Ordinal);

   protected override async Task OnInitializedAsync()
   {
      if (AuthenticationState is not null)
      {
         var state = await AuthenticationState;
         var raw = state.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
         // When the claim is missing or is not a GUID, _self stays at its default, so no row is
         // marked as the operator's own and every row gets its toggles.
         if (Guid.TryParse(raw, out var id))
         {
            _self = id;
         }
      }

      await LoadAsync();
   }

   /// <summary>
   /// Reads the roster, but only when the instance manages its own.
   /// </summary>
   private async Task LoadAsync()
   {
      // When accounts are governed elsewhere, nothing is read and _users stays empty. The grid is
      // not rendered in that case either.
      if (!IsLocal)
      {
         return;
      }

      _users = await Repository!.GetAllAsync();
   }

   /// <summary>
   /// Shows the invite form, cleared.
   /// </summary>
   private void BeginInvite()
   {
      // The fields are reset on every open, so a cancelled or sent invite never pre-fills the next
      // one. The success line is also cleared.
      _inviting = true;
      _inviteEmail = string.Empty;
      _inviteAsAdmin = false;
      _inviteError = null;
      _message = null;
   }

   /// <summary>
   /// Abandons the invite form without sending anything.
   /// </summary>
   private void CancelInvite()
   {
      // The typed email and the checkbox are kept here. BeginInvite clears them the next time the
      // form opens.
      _inviting = false;
      _inviteError = null;
   }

   /// <summary>
   /// Invites the email as a pending user, then reloads the roster to show it.
   /// </summary>
   private async Task InviteAsync()
   {
      // This repeats the check behind the disabled send button, so the handler still refuses an
      // email with no '@' if it is invoked anyway.
      if (!CanInvite)
      {
         _inviteError = L["Users_EmailInvalid"];
         return;
      }

      try
      {
         // An unchecked box invites as Member. Only the
         // checkbox can make someone Admin at invite time.
         var role = _inviteAsAdmin ? UserRole.Admin : UserRole.Member;
         // The trimmed email is sent, but the success message uses the Email on the returned user,
         // so it shows whatever the repository stored.
         var user = await Repository!.InviteAsync(_inviteEmail.Trimmed(), role);

         // The form closes only after the invite succeeds. On failure it stays open with the typed
         // email intact.
         _inviting = false;
         _inviteError = null;
         _message = L["Users_Invited", user.Email];

         // The roster reloads so the new pending row appears. Toggles reload in the same way, so
         // rows never show a local guess.
         await LoadAsync();
      }
      catch (Exception exception) when (exception is not OperationCanceledException)
      {
         ReportFailure();
      }
   }

   /// <summary>
   /// Promotes a member, or demotes someone who is an admin, then reloads so the row reflects it.
   /// </summary>
   private async Task ToggleRoleAsync(User user)
   {
      // Any role other than Admin is treated as promotable, so the toggle only ever switches
      // between Admin and Member.
      var target = user.Role == UserRole.Admin ? UserRole.Member : UserRole.Admin;

      try
      {
         var applied = await Repository!.SetRoleAsync(user.Id, target);
         // A false result means the repository declined the change. The only explanation shown for
         // that is the last-admin message, for both the role toggle and the active toggle.
         _message = applied
             ? L[target == UserRole.Admin ? "Users_Promoted" : "Users_Demoted", user.Email]
             : L["Users_LastAdmin"];

         await LoadAsync();
      }
      catch (Exception exception) when (exception is not OperationCanceledException)
      {
         ReportFailure();
      }
   }

   /// <summary>
   /// Deactivates someone who is active, or reactivates someone who is not, then reloads.
   /// </summary>
   private async Task ToggleActiveAsync(User user)
   {
      // A null DeactivatedAt is what "active" means throughout this page: the labels, icons and
      // badge variants all test it.
      var deactivate = user.DeactivatedAt is null;

      try
      {
         var applied = deactivate
             ? await Repository!.SetActiveAsync(user.Id, false)
             : await Repository!.SetActiveAsync(user.Id, true);

         // As with the role toggle, a declined change is reported as the last-admin case, whether
         // the action was a deactivation or a reactivation.
         _message = applied
             ? L[deactivate ? "Users_Deactivated" : "Users_Reactivated", user.Email]
             : L["Users_LastAdmin"];

         await LoadAsync();
      }
      catch (Exception exception) when (exception is not OperationCanceledException)
      {
         ReportFailure();
      }
   }

   /// <summary>
   /// Surfaces a failed write as a toast, clearing any stale success line it would otherwise sit beside.
   /// </summary>
   private void ReportFailure()
   {
      // The earlier success line is cleared so it does not sit beside the failure toast as if the
      // latest action had worked.
      _message = null;
      Toasts!.Error(L["Users_ActionFailed"], L["Nav_Users"]);
   }

   /// <summary>
   /// The badge text for where a roster row stands: invited, active, or deactivated.
   /// </summary>
   private string StateLabel(User user)
   {
      if (user.DeactivatedAt is not null)
      {
         return L["Users_StateDeactivated"];
      }

      // A row that is not deactivated counts as invited until it has a ProviderUserId, and as
      // active once it has one.
      return user.ProviderUserId is null ? L["Users_StateInvited"] : L["Users_StateActive"];
   }

   /// <summary>
   /// The tooltip for a row's role toggle — what its next press will do.
   /// </summary>
   private string RoleActionLabel(User user)
   {
      return user.Role == UserRole.Admin ? L["Users_Demote"] : L["Users_Promote"];
   }

   /// <summary>
   /// The tooltip for a row's active toggle — what its next press will do.
   /// </summary>
   private string ActiveActionLabel(User user)
   {
      return user.DeactivatedAt is null ? L["Action_Deactivate"] : L["Action_Activate"];
   }

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<PageTitle>(0);
      // Sequence numbers inside a child fragment belong to that fragment's own builder, so they
      // may reuse small values independently of the outer ones.
      builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
         title.AddContent(2, L["PageTitle_Format", L["Nav_Users"].Value].Value)));
      builder.CloseComponent();

      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "admin-page");

      builder.OpenElement(5, "div");
      builder.AddAttribute(6, "class", "page-header");
      builder.OpenElement(7, "h1");
      builder.AddContent(8, L["Nav_Users"].Value);
      builder.CloseElement();
      // The invite button appears only when the instance manages its own users, matching the guard
      // in LoadAsync.
      if (IsLocal)
      {
         builder.OpenComponent<BbButton>(9);
         builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginInvite));
         builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, L["Users_Invite"].Value)));
         builder.CloseComponent();
      }
      builder.CloseElement();

      if (!IsLocal)
      {
         builder.OpenComponent<BbCard>(13);
         builder.AddComponentParameter(14, "Class", "mt-6 max-w-xl");
         builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderManagedElsewhere);
         builder.CloseComponent();
      }
      else
      {
         if (_message is not null)
         {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "form-hint mt-4");
            builder.AddAttribute(18, "role", "status");
            builder.AddContent(19, _message);
            builder.CloseElement();
         }

         if (_inviting)
         {
            builder.OpenComponent<BbCard>(20);
            builder.AddComponentParameter(21, "Class", "mt-6 max-w-xl");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)RenderInviteForm);
            builder.CloseComponent();
         }

         builder.OpenComponent<BbDataGrid<User>>(23);
         builder.AddComponentParameter(24, "Items", _users);
         // Rows are keyed by Id so the grid can match rows across reloads, rather than relying on
         // their position in the list.
         builder.AddComponentParameter(25, "ItemKey", (Func<User, object>)(u => u.Id));
         builder.AddComponentParameter(26, "Class", "mt-4 grid-fill");
         builder.AddComponentParameter(27, "TableClass", "grid-fill-table");
         // Virtualization uses ItemSize to estimate scroll height, so 50 must stay close to the
         // actual rendered row height, or scrolling will jump.
         builder.AddComponentParameter(28, "Virtualize", true);
         builder.AddComponentParameter(29, "ItemSize", 50);
         builder.AddComponentParameter(30, "EmptyContent", (RenderFragment)RenderEmpty);
         builder.AddAttribute(31, "ChildContent", (RenderFragment)RenderColumns);
         builder.CloseComponent();
      }

      builder.CloseElement();
   }

   /// <summary>
   /// The card shown instead of the roster when accounts are governed elsewhere.
   /// </summary>
   private void RenderManagedElsewhere(RenderTreeBuilder card)
   {
      card.OpenComponent<BbCardContent>(0);
      card.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
      {
         content.OpenElement(2, "p");
         content.AddAttribute(3, "class", "form-hint");
         content.AddContent(4, L["Users_ManagedElsewhere"].Value);
         content.CloseElement();
      }));
      card.CloseComponent();
   }

   /// <summary>
   /// The invite card: a title, the fields, and the send and cancel buttons.
   /// </summary>
   private void RenderInviteForm(RenderTreeBuilder card)
   {
      card.OpenComponent<BbCardHeader>(0);
      card.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
      {
         header.OpenComponent<BbCardTitle>(2);
         header.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, L["Users_InviteTitle"].Value)));
         header.CloseComponent();
      }));
      card.CloseComponent();

      card.OpenComponent<BbCardContent>(5);
      card.AddAttribute(6, "ChildContent", (RenderFragment)RenderInviteFields);
      card.CloseComponent();

      card.OpenComponent<BbCardFooter>(7);
      card.AddComponentParameter(8, "Class", "flex items-center gap-2");
      card.AddAttribute(9, "ChildContent", (RenderFragment)RenderInviteActions);
      card.CloseComponent();
   }

   /// <summary>
   /// The email field, the admin checkbox and the hint beneath them.
   /// </summary>
   private void RenderInviteFields(RenderTreeBuilder content)
   {
      content.OpenElement(0, "div");
      content.AddAttribute(1, "class", "form-field");
      content.OpenComponent<BbLabel>(2);
      content.AddComponentParameter(3, "For", "invite-email");
      content.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(5, L["Users_EmailLabel"].Value)));
      content.CloseComponent();
      content.OpenComponent<BbInput>(6);
      content.AddComponentParameter(7, "Id", "invite-email");
      content.AddComponentParameter(8, "Value", _inviteEmail);
      // Each keystroke stores the value and re-renders, which is what re-evaluates CanInvite for
      // the send button.
      content.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _inviteEmail = value; }));
      content.AddComponentParameter(10, "ValueExpression", (Expression<Func<string>>)(() => _inviteEmail));
      content.CloseComponent();
      if (_inviteError is not null)
      {
         content.OpenElement(11, "p");
         content.AddAttribute(12, "class", "form-error");
         content.AddContent(13, _inviteError);
         content.CloseElement();
      }
      content.CloseElement();

      content.OpenElement(14, "div");
      content.AddAttribute(15, "class", "form-field form-field-inline");
      content.OpenComponent<BbCheckbox>(16);
      content.AddComponentParameter(17, "Id", "invite-admin");
      content.AddComponentParameter(18, "Checked", _inviteAsAdmin);
      content.AddComponentParameter(19, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { _inviteAsAdmin = value; }));
      content.AddComponentParameter(20, "CheckedExpression", (Expression<Func<bool>>)(() => _inviteAsAdmin));
      content.CloseComponent();
      content.OpenComponent<BbLabel>(21);
      content.AddComponentParameter(22, "For", "invite-admin");
      content.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, L["Users_RoleAdmin"].Value)));
      content.CloseComponent();
      content.CloseElement();

      content.OpenElement(25, "p");
      content.AddAttribute(26, "class", "form-hint");
      content.AddContent(27, L["Users_InviteHint"].Value);
      content.CloseElement();
   }

   /// <summary>
   /// The send button, disabled until the email looks like one, and the cancel button.
   /// </summary>
   private void RenderInviteActions(RenderTreeBuilder footer)
   {
      footer.OpenComponent<BbButton>(0);
      footer.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InviteAsync));
      // This is recomputed on each render from the current email, so the button enables as soon as
      // the text contains '@'.
      footer.AddComponentParameter(2, "Disabled", !CanInvite);
      footer.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, L["Users_Invite"].Value)));
      footer.CloseComponent();

      footer.OpenComponent<BbButton>(5);
      footer.AddComponentParameter(6, "Variant", ButtonVariant.Outline);
      footer.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelInvite));
      footer.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, L["Action_Cancel"].Value)));
      footer.CloseComponent();
   }

   /// <summary>
   /// What the grid shows when the roster is empty.
   /// </summary>
   private void RenderEmpty(RenderTreeBuilder empty)
   {
      empty.OpenElement(0, "div");
      empty.AddAttribute(1, "class", "grid-empty");
      empty.AddContent(2, L["Grid_Empty"].Value);
      empty.CloseElement();
   }

   /// <summary>
   /// The roster's columns: email, role, state, last sign-in and the row actions.
   /// </summary>
   private void RenderColumns(RenderTreeBuilder columns)
   {
      columns.OpenComponent<BbDataGridPropertyColumn<User, string>>(0);
      columns.AddComponentParameter(1, "Property", (Expression<Func<User, string>>)(u => u.Email));
      columns.AddComponentParameter(2, "Title", L["Users_EmailLabel"].Value);
      columns.AddComponentParameter(3, "Sortable", true);
      columns.AddComponentParameter(4, "CellTemplate", (RenderFragment<User>)EmailCell);
      columns.CloseComponent();

      columns.OpenComponent<BbDataGridPropertyColumn<User, UserRole>>(5);
      columns.AddComponentParameter(6, "Property", (Expression<Func<User, UserRole>>)(u => u.Role));
      columns.AddComponentParameter(7, "Title", L["Users_RoleLabel"].Value);
      columns.AddComponentParameter(8, "Sortable", true);
      columns.AddComponentParameter(9, "CellTemplate", (RenderFragment<User>)RoleCell);
      columns.CloseComponent();

      columns.OpenComponent<BbDataGridTemplateColumn<User>>(10);
      columns.AddComponentParameter(11, "Title", L["Field_State"].Value);
      columns.AddComponentParameter(12, "CellTemplate", (RenderFragment<User>)StateCell);
      columns.CloseComponent();

      columns.OpenComponent<BbDataGridPropertyColumn<User, DateTime?>>(13);
      columns.AddComponentParameter(14, "Property", (Expression<Func<User, DateTime?>>)(u => u.LastSignInAt));
      columns.AddComponentParameter(15, "Title", L["Users_ColumnLastSignIn"].Value);
      // The "g" format gives a short date and time. A null LastSignInAt, meaning the person has
      // never signed in, goes through the column's own formatting.
      columns.AddComponentParameter(16, "Format", "g");
      columns.AddComponentParameter(17, "Sortable", true);
      columns.CloseComponent();

      columns.OpenComponent<BbDataGridTemplateColumn<User>>(18);
      // The actions column has an empty title because its cells hold only icon buttons or the
      // "self" hint.
      columns.AddComponentParameter(19, "Title", "");
      columns.AddComponentParameter(20, "Width", "140px");
      columns.AddComponentParameter(21, "CellTemplate", (RenderFragment<User>)ActionsCell);
      columns.CloseComponent();
   }

   /// <summary>
   /// The email, marked when the row is the signed-in operator.
   /// </summary>
   private RenderFragment EmailCell(User user) => cell =>
   {
      cell.AddContent(0, user.Email);
      // The same self test decides the badge here and the missing toggles in the actions column.
      if (user.Id == _self)
      {
         cell.OpenComponent<BbBadge>(1);
         cell.AddComponentParameter(2, "Variant", BadgeVariant.Secondary);
         cell.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, L["Users_Self"].Value)));
         cell.CloseComponent();
      }
   };

   /// <summary>
   /// The role as a badge, admins standing out.
   /// </summary>
   private RenderFragment RoleCell(User user) => cell =>
   {
      cell.OpenComponent<BbBadge>(0);
      cell.AddComponentParameter(1, "Variant", user.Role == UserRole.Admin ? BadgeVariant.Default : BadgeVariant.Secondary);
      cell.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
         text.AddContent(3, user.Role == UserRole.Admin ? L["Users_RoleAdmin"].Value : L["Users_RoleMember"].Value)));
      cell.CloseComponent();
   };

   /// <summary>
   /// The state as a badge, deactivated rows toned down.
   /// </summary>
   private RenderFragment StateCell(User user) => cell =>
   {
      cell.OpenComponent<BbBadge>(0);
      cell.AddComponentParameter(1, "Variant", user.DeactivatedAt is null ? BadgeVariant.Default : BadgeVariant.Secondary);
      cell.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(3, StateLabel(user))));
      cell.CloseComponent();
   };

   /// <summary>
   /// The role and active toggles; the operator's own row gets none.
   /// </summary>
   private RenderFragment ActionsCell(User user) => cell =>
   {
      // The operator's own row gets no toggles, so this page cannot be used to demote or
      // deactivate the account currently signed in. This depends on _self having been read from
      // the NameIdentifier claim.
      if (user.Id == _self)
      {
         cell.OpenElement(0, "span");
         cell.AddAttribute(1, "class", "form-hint");
         cell.AddContent(2, L["Users_Self"].Value);
         cell.CloseElement();
         return;
      }

      cell.OpenElement(3, "div");
      cell.AddAttribute(4, "class", "row-actions");

      cell.OpenElement(5, "button");
      cell.AddAttribute(6, "class", "icon-button");
      cell.AddAttribute(7, "type", "button");
      cell.AddAttribute(8, "title", RoleActionLabel(user));
      // The lambda captures this row's user, so the toggle acts on the User instance as rendered,
      // not on a freshly loaded one.
      cell.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ToggleRoleAsync(user))));
      cell.OpenComponent<LucideIcon>(10);
      // The icon shows the action the next press will take, not the current state. The tooltip and
      // aria label follow the same rule.
      cell.AddComponentParameter(11, "Name", user.Role == UserRole.Admin ? "shield-off" : "shield");
      cell.AddComponentParameter(12, "Size", 16);
      cell.AddComponentParameter(13, "AriaLabel", RoleActionLabel(user));
      cell.CloseComponent();
      cell.CloseElement();

      cell.OpenElement(14, "button");
      cell.AddAttribute(15, "class", "icon-button");
      cell.AddAttribute(16, "type", "button");
      cell.AddAttribute(17, "title", ActiveActionLabel(user));
      cell.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => ToggleActiveAsync(user))));
      cell.OpenComponent<LucideIcon>(19);
      cell.AddComponentParameter(20, "Name", user.DeactivatedAt is null ? "user-x" : "user-check");
      cell.AddComponentParameter(21, "Size", 16);
      cell.AddComponentParameter(22, "AriaLabel", ActiveActionLabel(user));
      cell.CloseComponent();
      cell.CloseElement();

      cell.CloseElement();
   };
}
