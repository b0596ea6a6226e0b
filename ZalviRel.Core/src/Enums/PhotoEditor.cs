/*
 * Photo editors to choose between: Capture One or Lightroom Classic.
 */
namespace ZalviRel.Core.Enums;

public enum PhotoEditor
{
    CaptureOne,
    LightroomClassic
}
