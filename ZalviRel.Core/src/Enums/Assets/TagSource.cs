namespace ZalviRel.Core.Enums.Assets;

public enum TagSource
{
    Manual,

    /// <summary>From an importer’s .xmp sidecar.</summary>
    Sidecar,

    /// <summary>Derived — a location recognised by the subject model, etc.</summary>
    Subject,

    /// <summary>From the detector vocabulary — class names paired with evidence.</summary>
    Detection,
    Editor,
}
