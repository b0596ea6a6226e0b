/*
 * The editor's pick mark. None is the default and means neither picked nor rejected.
 */
namespace ZalviRel.Core.Enums.Assets;

public enum EditorPick
{
    None,
    Picked,
    Rejected
}
