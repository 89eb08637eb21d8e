/*
 * Loads and saves Settings; UpdateAsync takes a function from one Settings to another and returns
 * a Settings.
 */
using GardaBex.Persistence.Models;

namespace GardaBex.Persistence;

public interface ISettingsStore
{
    Task<Settings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(Settings settings, CancellationToken ct = default);
    Task<Settings> UpdateAsync(Func<Settings, Settings> mutate, CancellationToken ct = default);
}
