using System;
using System.Runtime.CompilerServices;

namespace ZalviRel.CatalogClient.Http;

/// <summary>
/// The one statement the mirrored repositories make about a member they have no route for. Such members throw rather than guess —
/// quietly answering "nothing" would make a host behave as though it were allowed to see the records.
/// </summary>
internal static class CatalogMirror
{
    /// <summary>
    /// The member name comes from the caller; for example ApiUserRepository.InviteAsync yields
    /// "IUserRepository.InviteAsync has no route…".
    /// </summary>
    internal static NotSupportedException NotMirrored<TRepository>([CallerMemberName] string method = "")
        => new(typeof(TRepository).Name + "." + method
            + " has no route in the catalog mirror. This host reaches its catalog over HTTP and can only use the mirrored subset.");
}
