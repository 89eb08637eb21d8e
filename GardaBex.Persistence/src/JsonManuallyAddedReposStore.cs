using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Persistence;

/// <summary>
/// Concrete <see cref="IManuallyAddedReposStore"/> backed by a single JSON
/// file inside <c>%LOCALAPPDATA%\Ixberix-Data</c>. Thin subclass of
/// <see cref="JsonStore{T}"/> specialised for <see cref="ManuallyAddedRepos"/>;
/// adds keyed <see cref="AddAsync"/> / <see cref="RemoveAsync"/> helpers that
/// are serialised by a private mutate lock, so concurrent adds and removes
/// don't lose each other's changes.
/// </summary>
public sealed class JsonManuallyAddedReposStore : JsonStore<ManuallyAddedRepos>, IManuallyAddedReposStore
{
    /// <summary>
    /// Serialises the whole load-modify-save sequence; the base save lock alone would let two adds
    /// both read the old list and one overwrite the other.
    /// </summary>
    private readonly SemaphoreSlim _mutateLock = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Constructs a store bound to today's
    /// <c>%LOCALAPPDATA%\Ixberix-Data\manually-added-repos.json</c>.
    /// </summary>
    public JsonManuallyAddedReposStore(IFileSystem fileSystem, ILogger logger)
        : this(PersistencePaths.ManuallyAddedReposFilePath, fileSystem, logger)
    {
    }

    /// <summary>
    /// Constructs a store bound to an explicit file path. Used by tests and the
    /// legacy-data migration seam.
    /// </summary>
    public JsonManuallyAddedReposStore(string path, IFileSystem fileSystem, ILogger logger)
        : base(path, fileSystem, logger)
    {
    }

    /// <inheritdoc />
    protected override ManuallyAddedRepos CreateDefault() => ManuallyAddedRepos.Empty;

    /// <inheritdoc />
    public async Task<ManuallyAddedRepos> AddAsync(string mainRepoPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mainRepoPath);
        await _mutateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Normalising before comparing means "C:\repo", "C:\repo\" and a relative path to the
            // same folder all count as one entry.
            var normalised = NormalisePath(mainRepoPath);
            var current = await LoadAsync(ct).ConfigureAwait(false);

            // Stored paths are normalised again because a hand-edited file may hold unnormalised
            // or trailing-separator forms.
            foreach (var existing in current.EntriesOrEmpty)
            {
                // Windows paths are case-insensitive, so "C:\Repo" and "c:\repo" are treated as
                // duplicates.
                if (string.Equals(NormalisePath(existing.Path), normalised, StringComparison.OrdinalIgnoreCase))
                    return current; // no-op (already present)
            }

            // A fresh list is built so the loaded record's entries are never mutated in place.
            var entries = new List<ManuallyAddedRepo>(current.EntriesOrEmpty)
            {
                new ManuallyAddedRepo(normalised),
            };
            var updated = current with { Entries = entries };
            await SaveAsync(updated, ct).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _mutateLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<ManuallyAddedRepos> RemoveAsync(string mainRepoPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mainRepoPath);
        await _mutateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var normalised = NormalisePath(mainRepoPath);
            var current = await LoadAsync(ct).ConfigureAwait(false);

            // Every entry matching after normalisation is dropped, so duplicates left by a hand
            // edit are removed together.
            var entries = new List<ManuallyAddedRepo>(current.EntriesOrEmpty.Count);
            var found = false;
            foreach (var existing in current.EntriesOrEmpty)
            {
                if (string.Equals(NormalisePath(existing.Path), normalised, StringComparison.OrdinalIgnoreCase))
                {
                    found = true; // drop
                    continue;
                }
                entries.Add(existing);
            }

            // Nothing matched, so the file is left untouched and no write happens.
            if (!found) return current;
            var updated = current with { Entries = entries };
            await SaveAsync(updated, ct).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            _mutateLock.Release();
        }
    }

    private static string NormalisePath(string path)
    {
        var normalised = Path.GetFullPath(path);
        // Trimming "\\" and "/" makes "C:\foo\" equal "C:\foo"; a drive root such as "C:\" becomes
        // "C:".
        return normalised.TrimEnd('\\', '/');
    }
}
