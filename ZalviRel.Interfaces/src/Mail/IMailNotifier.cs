namespace ZalviRel.Interfaces.Mail;

/// <summary>Asks for e-mail to be sent to someone, without delaying the
/// caller — the work it is meant to help with — on whether the mail goes through.</summary>
/// <remarks>
/// Deliberately fire-and-forget: an invitation being recorded, or a page of a client's list being read,
/// must not be made to wait on, or fail because of, an SMTP host that is down. Ordinary emails are
/// queued server-side and delivery outcome is recorded there; MTP sidecar work does not hold up
/// returning results to the person holding the tool.
/// </remarks>
public interface IMailNotifier
{
    /// <summary>Asks for an invitation e-mail — see <see cref="IInvitationMailer"/> for why fire-and-forget.</summary>
    void EnqueueInvitation(string email);

    /// <summary>Asks for an "uploads arrived" e-mail to the studio, turning a client's device upload into one a person notices.</summary>
    void EnqueueUploadArrived(string clientName, int fileCount);

    /// <summary>Asks for an "arrangement in, ready to ship" e-mail to the studio, turning a client's choice into work a person acts on.</summary>
    void EnqueueClientSelectionSubmitted(string collectionTitle, int pickedCount);

    /// <summary>Asks for a delivery e-mail — see the remarks on the interface for why fire-and-forget.</summary>
    void EnqueueGalleryReady(
        string email, string clientName, string shootingTitle, string url, string accessCode);
}
