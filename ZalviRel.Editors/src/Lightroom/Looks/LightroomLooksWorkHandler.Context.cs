using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Editors.Lightroom.Looks;

public sealed partial class LightroomLooksWorkHandler
{
    /// <summary>
    /// Loads the shooting as the looks see it; <paramref name="first"/> makes its catalog from the
    /// template where it has none. Null when the shooting is gone.
    /// </summary>
    private async Task<RenderContext?> LoadContextAsync(Guid shootingId, bool first, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        return await _looks.LoadAsync(scope.ServiceProvider, shootingId, first, cancellationToken) is { } context
            ? new RenderContext(context.Shooting, context.Present, context.OpenIds, context.Owed, context.Catalog)
            : null;
    }
}
