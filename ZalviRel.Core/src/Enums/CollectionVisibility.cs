/*
 * Collection visibility: Private, Code or Public. Private is 0, the default.
 */
namespace ZalviRel.Core.Enums;

public enum CollectionVisibility
{
    Private,
    Code,
    Public
}
