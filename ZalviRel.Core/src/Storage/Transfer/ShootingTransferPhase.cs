/*
 * Phases of a shooting transfer. Completed is the last member declared.
 */
using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Storage.Transfer;

public enum ShootingTransferPhase
{
    Comparing,
    Uploading,
    Downloading,
    Verifying,
    Registering,
    Completed
}
