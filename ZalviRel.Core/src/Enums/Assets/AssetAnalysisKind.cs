namespace ZalviRel.Core.Enums.Assets;

public enum AssetAnalysisKind
{
    /// <summary>How sharp the whole frame is (variance of the Laplacian).</summary>
    Sharpness,

    /// <summary>Perceptual hash of which asset this is the same picture as.</summary>
    Duplicates,

    /// <summary>How sharp the most in-focus part of the frame is — the primary subject.</summary>
    Subject,

    /// <summary>What the frame depicts: zero-shot labels and detected objects.</summary>
    Objects,

    /// <summary>Faces, found and embedded so the same person can be grouped.</summary>
    Faces
}
