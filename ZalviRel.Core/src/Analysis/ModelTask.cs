namespace ZalviRel.Core.Analysis;

/// <summary>
/// Which task a model answers. Visibility (and the area a model selection
/// lives under later) is per task, not one model choice for everything.
/// </summary>
public enum ModelTask
{
    /// <summary>
    /// Matches frames against free-text labels without a fixed class list.
    /// </summary>
    ZeroShotEmbedding,

    /// <summary>
    /// Finds named object classes within the frame.
    /// </summary>
    ObjectDetection
}
