/*
 * Kinds of work a host can run: analysis, media cache, looks and render.
 */
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Models;

namespace ZalviRel.Core.Work;

public enum HostWorkKind
{
    Analysis,
    MediaCache,
    Looks,
    Render
}
