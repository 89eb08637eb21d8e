/*
 * Keeps overrides per skin id, keyed by string with JsonElement values: read as a read-only
 * dictionary, set or removed one key at a time, or reset for a whole skin.
 */
using System.Text.Json;

namespace GardaBex.Persistence;

public interface ITweakStore
{
    Task<IReadOnlyDictionary<string, JsonElement>> GetOverridesAsync(string skinId, CancellationToken ct = default);
    Task SetOverrideAsync(string skinId, string key, JsonElement value, CancellationToken ct = default);
    Task RemoveOverrideAsync(string skinId, string key, CancellationToken ct = default);
    Task ResetSkinAsync(string skinId, CancellationToken ct = default);
}
