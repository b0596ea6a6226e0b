using System.Globalization;
using System.Net;
using System.Text;

namespace ZalviRel.CatalogClient.Http;

/// <summary>
/// Assembles a relative request URI. Every value is escaped, and a value that was never given contributes
/// nothing rather than an empty <c>?</c>. Values are rendered in the invariant culture — a request never
/// depends on the host's locale.
/// </summary>
internal sealed class CatalogQuery
{
    private string _path;

    private readonly StringBuilder _query = new();

    public CatalogQuery(string path)
        => _path = path;

    public CatalogQuery Add(string name, string? value)
        => value is null ? this : Append(name, value);

    public CatalogQuery Add(string name, Guid? value)
        => value is null ? this : Append(name, value.Value.ToString());

    public CatalogQuery Add(string name, int? value)
        => value is null ? this : Append(name, value.Value.ToString(CultureInfo.InvariantCulture));

    public CatalogQuery Add(string name, double? value)
        => value is null ? this : Append(name, value.Value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Lower-case literals, as bool.ToString would give "True" and "False".
    /// </summary>
    public CatalogQuery Add(string name, bool? value)
        => value is null ? this : Append(name, value.Value ? "true" : "false");

    public CatalogQuery Add<TEnum>(string name, TEnum? value)
        where TEnum : struct, Enum
        => value is null ? this : Append(name, value.Value.ToString());

    /// <summary>
    /// The round-trip "O" format keeps the DateTime's Kind, so a UTC value ends in "Z" and an
    /// unspecified one carries no offset.
    /// </summary>
    public CatalogQuery AddDate(string name, DateTime? value)
        => value is null ? this : Append(name, value.Value.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>
    /// Each value becomes its own name=value pair, in order, with duplicates kept; an empty
    /// collection adds nothing.
    /// </summary>
    public CatalogQuery AddAll(string name, IReadOnlyCollection<string>? values)
    {
        if (values is null)
        {
            return this;
        }

        foreach (var value in values)
        {
            Append(name, value);
        }

        return this;
    }

    /// <summary>
    /// With no pairs added the bare path comes back, never "path?".
    /// </summary>
    public override string ToString()
        => _query.Length == 0 ? _path : $"{_path}?{_query}";

    private CatalogQuery Append(string name, string value)
    {
        // The separator goes before every pair but the first, so the query never starts or ends
        // with '&'.
        if (_query.Length > 0)
        {
            _query.Append('&');
        }

        // Only the value is escaped; the name goes in as given, so callers must pass names that
        // are already URL-safe.
        _query.Append(name).Append('=').Append(WebUtility.UrlEncode(value));
        return this;
    }
}
