/*
 * Outcomes of releasing a local copy. Released is 0, the default.
 */
namespace ZalviRel.Core.Storage;

public enum LocalCopyReleaseStatus
{
    Released,
    NotFullyBackedUp,
    NoRemoteStorage,
    InUse,
    NothingToRelease
}
