namespace ZalviRel.UI.Services.Hosting;

/// <summary>
/// The web build has no native dialog, so folder picking is not supported.
/// </summary>
public sealed class NullFolderPicker : IFolderPicker
{
    /// <summary>
    /// Callers should check this before offering a picker; PickFolderAsync always returns null, the
    /// same as a cancelled dialog.
    /// </summary>
    public bool IsSupported => false;

    public Task<string?> PickFolderAsync(string title, string? startIn = null) =>
        Task.FromResult<string?>(null);
}
