/*
 * Lifecycle of a proxy. Missing is 0, the default state.
 */
namespace ZalviRel.Core.Enums.Media;

public enum ProxyState
{
    Missing,
    Queued,
    Running,
    Ready,
    Failed
}
