/*
 * Outcomes of a Lightroom release request. Released is 0, the enum's default value.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public enum LightroomReleaseStatus
{
    Released,
    NotFullyBackedUp,
    NoRemoteStorage,
    MissingSmartPreviews,
    NothingToRelease,
    NotFound,
    Locked,
    NotConnected,
    Failed
}
