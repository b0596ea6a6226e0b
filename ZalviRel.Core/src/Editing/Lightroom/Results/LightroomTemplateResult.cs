/*
 * Outcomes of adopting a Lightroom template. Adopted is 0, the default.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public enum LightroomTemplateResult
{
    Adopted,
    NotFound,
    StillOpen,
    NotEmpty,
    NotACatalog
}
