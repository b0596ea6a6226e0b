/*
 * Direction of a transfer. None, the default, means neither up nor down.
 */
namespace ZalviRel.Core.Enums;

public enum TransferDirection
{
    None,
    Up,
    Down
}
