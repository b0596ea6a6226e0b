using BlazorBlueprint.Components;
using ZalviRel.Core.Exceptions;

namespace ZalviRel.UI.Services;

/// <summary>
/// Shared reaction to a lost-update race: a catalog save that finds its row changed by another
/// browser tab (<see cref="ConcurrencyConflictException"/>) shows the admin a conflict toast and
/// tells the caller to reload, instead of letting the exception escape.
/// </summary>
public static class ConcurrencyFeedback
{
    /// <summary>
    /// Runs a save; returns <c>true</c> when it completed, <c>false</c> when a concurrency conflict
    /// was reported so the caller can reload the row's current state.
    /// </summary>
    public static async Task<bool> TrySaveAsync(
        Func<Task> save,
        ToastService toasts,
        string conflictMessage,
        string conflictTitle)
    {
        // Only ConcurrencyConflictException is caught; any other failure from the save still
        // propagates to the caller.
        try
        {
            await save();
            return true;
        }
        catch (ConcurrencyConflictException)
        {
            // The toast is the only report of the conflict; the exception itself is swallowed.
            toasts.Error(conflictMessage, conflictTitle);
            return false;
        }
    }
}
