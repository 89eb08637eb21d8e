/*
 * Keeps per-skin tweak overrides, which are JSON values keyed by skin id and then tweak key,
 * inside the settings held by an injected settings store. Reads load the settings and return one
 * skin's map, or a shared empty map when the skin has none. Each write goes through the store's
 * UpdateAsync with a lambda that copies the two-level map into mutable dictionaries, edits the
 * copy and returns a new settings record carrying it. A removal that finds nothing returns the
 * settings unchanged, and a skin whose last key is removed is dropped entirely.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GardaBex.Persistence.Models;

namespace GardaBex.Persistence;

public sealed class SettingsTweakStore : ITweakStore
{
    /// <summary>
    /// Shared result for skins with no overrides: a plain Dictionary exposed read-only, with
    /// ordinal keys like every map this class builds.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JsonElement> EmptyMap =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    private readonly ISettingsStore _settingsStore;

    public SettingsTweakStore(ISettingsStore settingsStore)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Arguments are checked before loading, so an empty skin id throws instead of returning
    /// EmptyMap.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, JsonElement>> GetOverridesAsync(string skinId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);

        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
        return settings.SkinTweaks.TryGetValue(skinId, out var overrides)
            ? overrides
            : EmptyMap;
    }

    public async Task SetOverrideAsync(string skinId, string key, JsonElement value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // Clone so the stored value outlives the producing JsonDocument.
        var cloned = value.Clone();

        await _settingsStore.UpdateAsync(settings =>
        {
            // Both levels are copied first, so the edit never touches the dictionaries held by the
            // settings instance passed in.
            var mutable = CloneToMutable(settings.SkinTweaks);
            if (!mutable.TryGetValue(skinId, out var perSkin))
            {
                perSkin = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                mutable[skinId] = perSkin;
            }

            // Indexer assignment replaces any existing value for the same key rather than
            // throwing.
            perSkin[key] = cloned;
            return settings with { SkinTweaks = Freeze(mutable) };
        }, ct).ConfigureAwait(false);
    }

    public async Task RemoveOverrideAsync(string skinId, string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        ArgumentException.ThrowIfNullOrEmpty(key);

        await _settingsStore.UpdateAsync(settings =>
        {
            // Nothing to remove, so the same settings instance is returned and SkinTweaks stays as
            // it was.
            if (!settings.SkinTweaks.TryGetValue(skinId, out var perSkin) || !perSkin.ContainsKey(key))
            {
                return settings;
            }

            var mutable = CloneToMutable(settings.SkinTweaks);
            mutable[skinId].Remove(key);
            // Example: skin "a" holds only key "x"; removing "x" leaves Count 0, so "a" is dropped
            // and GetOverridesAsync("a") then returns EmptyMap.
            if (mutable[skinId].Count == 0)
            {
                mutable.Remove(skinId);
            }

            return settings with { SkinTweaks = Freeze(mutable) };
        }, ct).ConfigureAwait(false);
    }

    public async Task ResetSkinAsync(string skinId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(skinId);

        await _settingsStore.UpdateAsync(settings =>
        {
            if (!settings.SkinTweaks.ContainsKey(skinId))
            {
                return settings;
            }

            var mutable = CloneToMutable(settings.SkinTweaks);
            mutable.Remove(skinId);
            return settings with { SkinTweaks = Freeze(mutable) };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies entry by entry: JsonElement is a struct, so values are copied, and keys are re-added
    /// under ordinal comparison.
    /// </summary>
    private static Dictionary<string, Dictionary<string, JsonElement>> CloneToMutable(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> source)
    {
        var mutable = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);
        foreach (var (skinId, perSkin) in source)
        {
            var inner = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var (key, value) in perSkin)
            {
                inner[key] = value;
            }

            mutable[skinId] = inner;
        }

        return mutable;
    }

    /// <summary>
    /// Only the outer dictionary is new; each inner dictionary is stored as is, typed as read-only.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Freeze(
        Dictionary<string, Dictionary<string, JsonElement>> mutable)
    {
        var frozen = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(StringComparer.Ordinal);
        foreach (var (skinId, perSkin) in mutable)
        {
            frozen[skinId] = perSkin;
        }

        return frozen;
    }
}
