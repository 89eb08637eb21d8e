/*
 * Loads and saves a ManuallyAddedRepos value, and adds or removes one main repository path, each
 * returning a ManuallyAddedRepos.
 */
using GardaBex.Persistence.Models;

namespace GardaBex.Persistence;

public interface IManuallyAddedReposStore
{
    Task<ManuallyAddedRepos> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(ManuallyAddedRepos value, CancellationToken ct = default);
    Task<ManuallyAddedRepos> AddAsync(String mainRepoPath, CancellationToken ct = default);
    Task<ManuallyAddedRepos> RemoveAsync(String mainRepoPath, CancellationToken ct = default);
}
