/*
 * Records for manually added repository paths plus a format version; EntriesOrEmpty returns an
 * empty list whenever Entries is null.
 */
using System.Collections.Generic;

namespace GardaBex.Persistence.Models;

public sealed record ManuallyAddedRepo(string Path);

public sealed record ManuallyAddedRepos(int Version = 1, IReadOnlyList<ManuallyAddedRepo>? Entries = null)
{
    public static ManuallyAddedRepos Empty { get; } = new(1, System.Array.Empty<ManuallyAddedRepo>());

    public IReadOnlyList<ManuallyAddedRepo> EntriesOrEmpty => Entries ?? System.Array.Empty<ManuallyAddedRepo>();
}
