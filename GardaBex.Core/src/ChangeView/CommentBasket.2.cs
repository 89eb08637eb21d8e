namespace GardaBex.Core.ChangeView;

/// <summary>
/// A review comment pinned to a changed line in the Change-view diff,
/// flushed to the session's PTY as part of one bracketed-pasted block.
/// </summary>
public sealed record CommentBasketEntry
{
    /// <summary>Repo-root-relative path of the commented file.</summary>
    public required string FilePath { get; init; }

    /// <summary>The line number within the new-side (or old-side, when
    /// <see cref="OnDeletedLine"/>) file at comment time.</summary>
    public required int Line { get; init; }

    /// <summary>The free-form note the user typed.</summary>
    public required string Comment { get; init; }

    /// <summary>True when the entry is anchored to a line that no longer
    /// exists in the diff.</summary>
    public bool IsStale { get; init; }

    /// <summary>True for comments on a removed (old-side) line; false for new-side
    /// and unchanged lines.</summary>
    public bool OnDeletedLine { get; init; }

    /// <summary>When true, the formatter prefixes the path with '@'.</summary>
    public bool IncludeAtPrefix { get; init; }
}

/// <summary>
/// The persisted basket for one session.
/// </summary>
public sealed record CommentBasket
{
    /// <summary>An empty basket.</summary>
    public static CommentBasket Empty { get; } = new() { Entries = Array.Empty<CommentBasketEntry>() };

    /// <summary>The pinned entries in insertion order.</summary>
    public required IReadOnlyList<CommentBasketEntry> Entries { get; init; }
}
