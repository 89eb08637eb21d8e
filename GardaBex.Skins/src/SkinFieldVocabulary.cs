using System.Collections.Immutable;

namespace GardaBex.Skins;

/// <summary>
/// The fixed skin field vocabulary: variables a skin may
/// reference.
/// </summary>
public static class SkinFieldVocabulary
{
    /// <summary>
    /// Skin field name → the <c>GardaBex.Core</c> <c>Present</c> output it
    /// reads from.
    /// </summary>
    public static readonly ImmutableDictionary<string, string> Aliases = ImmutableDictionary.CreateRange(
        StringComparer.Ordinal,
        new KeyValuePair<string, string>[]
        {
            new("name", "name"),
            new("project", "workingDirectoryDisplay"),
            new("branch", "branch"),
            new("worktree", "worktree"),
            new("context", "context"),
            new("permissionMode", "permissionMode"),
            new("model", "model"),
        });

    /// <summary>
    /// The set of field names allowed inside a v2 overlay's <c>fields</c>
    /// array: the keys of <see cref="Aliases"/>.
    /// </summary>
    public static readonly ImmutableHashSet<string> AllowedOverlayFields =
        ImmutableHashSet.ToImmutableHashSet(Aliases.Keys, StringComparer.Ordinal);
}
