using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Persistence;

/// <summary>
/// Concrete <see cref="IRecentDirectoriesStore"/> backed by a single JSON file
/// inside <c>%LOCALAPPDATA%\Ixberix-Data</c>. Thin subclass of
/// <see cref="JsonStore{T}"/> specialised for <see cref="RecentDirectories"/>;
/// adds a domain-shaped <see cref="RecordSelectionAsync"/> entry point that
/// upserts the chosen path to the front of the list and trims it to 10 entries
/// under a private record lock.
/// </summary>
public sealed class JsonRecentDirectoriesStore : JsonStore<RecentDirectories>, IRecentDirectoriesStore
{
    /// <summary>
    /// Injected clock so tests can pin the timestamp recorded for a selection.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Serialises load-modify-save so two quick selections cannot each rewrite the list from the
    /// same stale copy.
    /// </summary>
    private readonly SemaphoreSlim _recordLock = new(initialCount: 1, maxCount: 1);

    private const int MaxEntries = 10;

    /// <summary>
    /// Constructs a store bound to today's
    /// <c>%LOCALAPPDATA%\Ixberix-Data\recent-directories.json</c>.
    /// </summary>
    public JsonRecentDirectoriesStore(
        IFileSystem fileSystem,
        ILogger logger,
        Func<DateTime>? utcNow = null)
        : this(PersistencePaths.RecentsFilePath, fileSystem, logger, utcNow)
    {
    }

    /// <summary>
    /// Constructs a store bound to an explicit file path. Used by tests and the
    /// legacy-data migration seam.
    /// </summary>
    public JsonRecentDirectoriesStore(
        string path,
        IFileSystem fileSystem,
        ILogger logger,
        Func<DateTime>? utcNow = null)
        : base(path, fileSystem, logger)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <inheritdoc />
    protected override RecentDirectories CreateDefault() => RecentDirectories.Empty;

    /// <inheritdoc />
    public async Task RecordSelectionAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await _recordLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var normalised = NormalisePath(path);
            var current = await LoadAsync(ct).ConfigureAwait(false);

            // The new selection goes first, so the list stays ordered most recent first.
            var newEntries = new List<RecentDirectory>(current.EntriesOrEmpty.Count + 1);
            newEntries.Add(new RecentDirectory(normalised, _utcNow()));
            foreach (var existing in current.EntriesOrEmpty)
            {
                // The earlier copy of the chosen path is skipped, so picking it again moves it to
                // the front instead of duplicating it.
                if (string.Equals(NormalisePath(existing.Path), normalised, StringComparison.OrdinalIgnoreCase))
                    continue; // dedupe: skip the older copy of the same path

                newEntries.Add(existing);
                // The count includes the new entry at index 0, so at most 10 entries are kept in
                // total: the new one plus nine older ones.
                if (newEntries.Count >= MaxEntries)
                    break; // cap: drop the rest
            }

            // Unlike the repos store, this always saves, because the timestamp of the selected
            // path changes even when it is already first.
            var updated = current with { Entries = newEntries };
            await SaveAsync(updated, ct).ConfigureAwait(false);
        }
        finally
        {
            _recordLock.Release();
        }
    }

    private static string NormalisePath(string path)
    {
        var normalised = Path.GetFullPath(path);
        // Trim any trailing directory separator so "C:\foo" and "C:\foo\" collide.
        return normalised.TrimEnd('\\', '/');
    }
}
