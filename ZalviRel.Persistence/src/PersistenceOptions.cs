/*
 * Binds the "Persistence" configuration section that selects the database provider.
 */
namespace ZalviRel.Persistence;

public sealed class PersistenceOptions
{
    public const string SectionName = "Persistence";

    public PersistenceProvider Provider { get; set; }
}
