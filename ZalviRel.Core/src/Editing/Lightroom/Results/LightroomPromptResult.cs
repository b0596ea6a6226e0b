/*
 * Results of a Lightroom prompt operation. Disabled is 0, the default.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public enum LightroomPromptResult
{
    Disabled,
    AlreadyDisabled,
    LightroomRunning,
    NotSupported,
    Failed
}
