using System.Globalization;

namespace ZalviRel.Core.Media;

/// <summary>Shared cache settings and sweep defaults for the host media subsystem.</summary>
public static class MediaCacheDefaults
{
    /// <summary>Durable setting key for the shared cache ceiling in bytes.</summary>
    public const string MaxBytesSettingKey = "MediaCacheMaxBytes";

    /// <summary>Default ceiling: twenty GiB.</summary>
    public const long DefaultMaxBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>How often the periodic age sweep runs.</summary>
    public static readonly TimeSpan SweepInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// How long an orphaned temporary file may sit before a sweep removes it.
    /// </summary>
    public static readonly TimeSpan AbandonedTempAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Parses the persisted ceiling. Any unset, malformed, or non-positive value
    /// falls back to <see cref="DefaultMaxBytes"/>.
    /// </summary>
    public static long ParseMaxBytes(string? stored) =>
        long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && value > 0
            ? value
            : DefaultMaxBytes;

    /// <summary>The three media-cache roots swept and counted as one ceiling pool.</summary>
    public static IReadOnlyList<string> DefaultRoots() =>
        [ThumbnailDefaults.DefaultCacheRoot(), ThumbnailDefaults.DefaultPreviewCacheRoot(), Videos.ProxyDefaults.DefaultCacheRoot()];
}
