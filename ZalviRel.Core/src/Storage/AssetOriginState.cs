/*
 * Where an asset's original stands. Here is 0, the enum's default value.
 */
namespace ZalviRel.Core.Storage;

public enum AssetOriginState
{
    Here,
    OnDrive,
    Elsewhere,
    Released,
    Lost,
    Unknown,
}
