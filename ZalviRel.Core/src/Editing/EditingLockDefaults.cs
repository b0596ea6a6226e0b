/*
 * Judges from a shooting's lock fields whether someone else holds the editing lock and whether it
 * has gone stale.
 */
using System;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Editing;

public static class EditingLockDefaults
{
    public static readonly TimeSpan Expiry = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RenewInterval = TimeSpan.FromSeconds(60);

    public static DateTime? LastSignOfLife(Shooting shooting)
    {
        return shooting.EditingLockRenewedAt ?? shooting.EditingLockAcquiredAt;
    }

    public static bool IsHeldElsewhere(Shooting shooting, Guid owner, Guid hostId)
    {
        if (shooting.EditingLockOwner is not { } heldOwner)
        {
            return false;
        }

        if (heldOwner != owner)
        {
            return true;
        }

        // The same owner counts as elsewhere only when a recorded host differs; a null host
        // matches any host.
        return shooting.EditingLockHostId is { } heldHost && heldHost != hostId;
    }

    public static bool IsExpired(Shooting shooting, DateTime utcNow)
    {
        if (shooting.EditingLockOwner is null)
        {
            return false;
        }

        // A lock with neither a renewal nor an acquisition time never expires here.
        if (LastSignOfLife(shooting) is not { } lastSignOfLife)
        {
            return false;
        }

        // E.g. last seen 11 minutes ago exceeds 10 and is expired; exactly 10 minutes is not.
        return utcNow - lastSignOfLife > Expiry;
    }
}
