namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// The audio asset subtype.
/// </summary>
public class Audio : Asset
{
}
