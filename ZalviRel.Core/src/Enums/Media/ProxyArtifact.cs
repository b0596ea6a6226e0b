/*
 * Proxy artifact kinds: Video, Filmstrip and Waveform. Video is the default.
 */
namespace ZalviRel.Core.Enums.Media;

public enum ProxyArtifact
{
    Video,
    Filmstrip,
    Waveform
}
