/*
 * Loads and saves RecentDirectories, and records a selection of a single path without returning a
 * value.
 */
using GardaBex.Persistence.Models;

namespace GardaBex.Persistence;

public interface IRecentDirectoriesStore
{
    Task<RecentDirectories> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(RecentDirectories value, CancellationToken ct = default);
    Task RecordSelectionAsync(String path, CancellationToken ct = default);
}
