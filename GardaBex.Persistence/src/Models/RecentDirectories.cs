/*
 * Versioned record of recently used directories, each with a UTC last-use time.
 */
namespace GardaBex.Persistence.Models;

/// <summary>Wire format for the recently used directories list.</summary>
public sealed record RecentDirectories(
    int Version = 1,
    IReadOnlyList<RecentDirectory>? Entries = null)
{
    /// <summary>
    /// Read this instead of Entries: it gives an empty list when Entries is null.
    /// </summary>
    public IReadOnlyList<RecentDirectory> EntriesOrEmpty => Entries ?? Array.Empty<RecentDirectory>();

    public static RecentDirectories Empty { get; } =
        new(Version: 1, Entries: Array.Empty<RecentDirectory>());
}

public sealed record RecentDirectory(string Path, DateTime LastUsedUtc);
