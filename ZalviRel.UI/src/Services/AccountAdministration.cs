namespace ZalviRel.UI.Services;

/// <summary>
/// Whether this install administers its own accounts (the local one-account gate).
/// </summary>
public sealed class AccountAdministration(bool isLocal)
{
    /// <summary>True for the local one-account install.</summary>
    public bool IsLocal { get; } = isLocal;
}
