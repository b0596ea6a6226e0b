namespace ZalviRel.Interfaces.Repositories;

public interface ISettingsRepository
{
    /// <summary>
    /// Returns a nullable string, so a key may have no value.
    /// </summary>
    Task<string?> GetValueAsync(string key, CancellationToken cancellationToken = default);

    Task SetValueAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>Whether values of server scope, such as storage keys, can be read and written here.</summary>
    bool SupportsServerScopedValues { get; }
}
