/*
 * Kinds of material the library holds, from sounds to render presets.
 */
namespace ZalviRel.Core.Enums.Materials;

public enum MaterialKind
{
    Sound,
    Music,
    Lut,
    Logo,
    Font,
    PowerGrade,
    RenderPreset
}
