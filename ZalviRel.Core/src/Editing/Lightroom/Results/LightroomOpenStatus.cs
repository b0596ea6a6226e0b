/*
 * Outcomes of a Lightroom open request. Opened is 0, the enum's default value.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public enum LightroomOpenStatus
{
    Opened,
    NotFound,
    Locked,
    NoPhotos,
    NotConnected,
    Failed,
    NoTemplate,
    OtherCatalogOpen,
    DidNotStart,
    NotInstalled,
    CatalogDiffers
}
