namespace ZalviRel.Core.Models;

/// <summary>
/// Base of the catalog's models: the id, the server-stamped creation and change times, and the
/// concurrency token an update sends back so the server can refuse a stale write.
/// </summary>
public abstract class BaseType
{
    public Guid Id { get; set; }

    public DateTime Created { get; set; }

    public DateTime LastModified { get; set; }

    public Guid ConcurrencyToken { get; set; }
}
