/*
 * Shows a shooting's Lightroom panel and lets the user open the shooting through the shared
 * LightroomOpenFlow. The parent owns the busy flag through Busy and BusyChanged. The card raises
 * true before opening and false afterwards, then raises Changed so the parent can refresh. It
 * re-renders whenever the injected bridge raises StateChanged, subscribing in OnInitialized and
 * unsubscribing in Dispose.
 */
using BlazorBlueprint.Components;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Editing;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Editing
{
    /// <summary>
    /// The Lightroom companion panel on the shooting detail page: connection state,
    /// catalog backup age, picked-vs-eligible counts, the Open button, and a link to
    /// the companion page.
    /// </summary>
    public partial class ShootingLightroomCard : ComponentBase, IDisposable
    {
        [Parameter, EditorRequired] public Shooting Shooting { get; set; } = null!;
        [Parameter, EditorRequired] public IReadOnlyList<Asset> ShootingAssets { get; set; } = Array.Empty<Asset>();
        [Parameter] public int PickedCount { get; set; }
        [Parameter, EditorRequired] public ILightroomEditingService Editing { get; set; } = null!;
        [Parameter] public bool LockedByOther { get; set; }
        [Parameter] public bool Busy { get; set; }
        [Parameter] public EventCallback<bool> BusyChanged { get; set; }
        [Parameter] public EventCallback Changed { get; set; }

        [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
        [Inject] private ILightroomBridge LightroomBridge { get; set; } = null!;
        [Inject] private ToastService Toasts { get; set; } = null!;
        [Inject] private DialogService Dialogs { get; set; } = null!;
        [Inject] private EditingSessionProvider Session { get; set; } = null!;

        protected override void OnInitialized()
        {
            // This must stay paired with the removal in Dispose, or the bridge's event keeps a
            // reference to this component and keeps re-rendering it after it leaves the page.
            LightroomBridge.StateChanged += OnLightroomChanged;
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread raises
        /// the event.
        /// </summary>
        private void OnLightroomChanged() => InvokeAsync(StateHasChanged);

        private async Task OpenAsync()
        {
            // Busy is the parent's flag, so a click during any busy operation is ignored.
            if (Busy)
                return;
            await BusyChanged.InvokeAsync(true);
            try
            {
                LightroomOpenResult result = await LightroomOpenFlow.OpenAsync(Editing, Dialogs, L, Shooting.Id, Session);
                LightroomOpenFlow.Report(Toasts, L, result);
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException)
            {
                // Only HTTP and IO failures become an error toast; other exceptions propagate.
                Toasts.Error(L["Lightroom_OpenFailedFormat", ex.Message], L["Lightroom_CardTitle"]);
            }
            finally
            {
                // This runs even when an uncaught exception escapes, so the busy flag is not left
                // set.
                await BusyChanged.InvokeAsync(false);
            }

            // This is skipped if an exception escapes, so the parent is notified only after
            // success or a toasted failure.
            await Changed.InvokeAsync();
        }

        public void Dispose()
        {
            LightroomBridge.StateChanged -= OnLightroomChanged;
        }
    }
}
