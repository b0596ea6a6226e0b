/*
 * States a Resolve render can be in. Rendering is 0, the default.
 */
namespace ZalviRel.Core.Editing.Resolve.Render;

public enum ResolveRenderState
{
    Rendering,
    Complete,
    Failed,
    Cancelled,
    Stalled,
    Missing
}
