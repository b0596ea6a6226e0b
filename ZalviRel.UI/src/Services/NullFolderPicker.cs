/*
 * Provides a folder picker that reports itself unsupported and always returns a null folder.
 */
using ZalviRel.Interfaces;

namespace ZalviRel.UI.Services;

public sealed class NullFolderPicker : IFolderPicker
{
    public bool IsSupported => false;
    public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(null);
}
