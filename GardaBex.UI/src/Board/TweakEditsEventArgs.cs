using System.Collections.Immutable;
using System.Text.Json;

namespace GardaBex.UI.Board;

/// <summary>
/// Event args carrying a batch of committed tweak edits.
/// <see cref="SkinId"/> scopes the edits to a single skin;
/// <see cref="Edits"/> is keyed by qualified token name with the new value
/// as the dictionary's value.
/// </summary>
public sealed class TweakEditsEventArgs : EventArgs
{
    public TweakEditsEventArgs(string skinId, ImmutableDictionary<string, JsonElement> edits)
    {
        // An empty skin id is rejected so every batch is scoped to exactly one named skin.
        ArgumentException.ThrowIfNullOrEmpty(skinId);
        ArgumentNullException.ThrowIfNull(edits);
        SkinId = skinId;
        Edits = edits;
    }

    /// <summary>The skin id the edits apply to.</summary>
    public string SkinId { get; }

    /// <summary>Qualified token name → new typed value.</summary>
    public ImmutableDictionary<string, JsonElement> Edits { get; }
}
