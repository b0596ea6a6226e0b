using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BlazorBlueprint.Components;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace ZalviRel.UI.Components.Lightroom;

/// <summary>
/// Global prompt: photos of a shooting disappeared from the tracked Lightroom catalogue, and
/// the operator is asked what should happen to them. A shooting is only asked about once it
/// has been claimed here; the claim is released when the dialog is answered or fails.
/// </summary>
public partial class LightroomRemovalsPrompt : ComponentBase, IDisposable
{
  [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
  [Inject] private ILogger<LightroomRemovalsPrompt> Logger { get; set; } = null!;
  [Inject] private ToastService Toasts { get; set; } = null!;
  [Inject] private DialogService Dialogs { get; set; } = null!;
  [Inject] private IServiceProvider Services { get; set; } = null!;

  private ILightroomRemovals? _removals;

  // Shootings with a dialog open here, used as a set.
  private readonly ConcurrentDictionary<Guid, byte> _held = new();

  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
  {
    
  }

  protected override void OnInitialized()
  {
    // GetService rather than an injected property, so the prompt renders nothing and subscribes to
    // nothing when no removals service is registered.
    _removals = Services.GetService<ILightroomRemovals>();
    if (_removals is not null)
      _removals.DecisionWanted += OnDecisionWanted;
  }

  private void OnDecisionWanted(Guid shootingId)
  {
    // TryClaim lets only one prompt ask about a shooting at a time; a repeated event while the
    // dialog is open returns here and opens no second dialog.
    if (_removals is null || !_removals.TryClaim(shootingId))
      return;
    // Recorded so Dispose can release the claim if the component goes before the dialog finishes.
    _held[shootingId] = 0;

    // Off the raising thread: the dialog is opened through the component's dispatcher.
    _ = InvokeAsync(() => AskAsync(_removals, shootingId));
  }

  private async Task AskAsync(ILightroomRemovals removals, Guid shootingId)
  {
    try
    {
      // The asset rows the pending ids name; ones no longer found simply don't come back. The
      // shooting's title goes into the dialog's title. Repositories come from a scope of its own.
      await using var scope = Services.CreateAsyncScope();
      var assets = scope.ServiceProvider.GetRequiredService<IAssetRepository>();
      var shooting = await scope.ServiceProvider.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId);
      var found = await assets.GetByIdsAsync([.. removals.PendingFor(shootingId)]);
      // Sorting by file name, case-insensitively, gives the dialog a stable order, and the ids
      // passed to ResolveAsync come from this same list.
      var shown = found.OrderBy(asset => asset.FileName, StringComparer.OrdinalIgnoreCase).ToList();
      // Every pending id may be gone from the repository; nothing is resolved then, and the
      // finally block still releases the claim.
      if (shown.Count == 0)
        return;

      // PreventClose: the decision is the whole point; the screen stays covered until it is made.
      var result = await Dialogs.OpenAsync<LightroomRemovalsDialog>(new Dictionary<string, object>
      {
        [nameof(LightroomRemovalsDialog.Photos)] = shown
      }, new()
      {
        Title = shown.Count == 1
          ? L["LightroomRemovals_TitleOneFormat", shooting?.Title ?? string.Empty]
          : L["LightroomRemovals_TitleFormat", shown.Count, shooting?.Title ?? string.Empty],
        Description = L["LightroomRemovals_Text"],
        ShowClose = false,
        PreventClose = true,
        Size = DialogSize.Medium
      });

      // Only the photos that were asked about; a dismissed or cancelled dialog trashes none of them.
      await removals.ResolveAsync(shootingId, [.. shown.Select(asset => asset.Id)], trash: result is not null && !result.Cancelled);
    }
    catch (Exception exception)
    {
      LogAnswerFailed(Logger, shootingId, exception);
      // The photos stay pending after a failure; the toast is the user's only sign that the answer
      // did not go through.
      Toasts.Error(L["LightroomRemovals_Failed"], L["Nav_Trash"]);
    }
    finally
    {
      // Release runs whether the dialog was answered, threw, or found nothing to show, so the next
      // DecisionWanted for this shooting can claim it again.
      removals.Release(shootingId);
      _held.TryRemove(shootingId, out _);
    }
  }

  public void Dispose()
  {
    if (_removals is null)
      return;
    // Unsubscribing first keeps new claims from being taken while held ones are being released.
    _removals.DecisionWanted -= OnDecisionWanted;
    // So no claim stays held behind a prompt that's gone with the component.
    foreach (var shootingId in _held.Keys)
      _removals.Release(shootingId);
  }

  [LoggerMessage(Level = LogLevel.Warning, Message = "The answer about the photos of shooting {ShootingId} deleted in Lightroom failed; they stay pending.")]
  private static partial void LogAnswerFailed(ILogger logger, Guid shootingId, Exception exception);
}
