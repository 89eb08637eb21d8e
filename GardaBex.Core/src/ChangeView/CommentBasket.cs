namespace GardaBex.Core.ChangeView;

/// <summary>
/// The bundled-comment feedback basket attached to a change request — each
/// comment bound to a specific line of a specific file. Pure in-memory
/// state.
/// </summary>
public sealed record CommentBasket
{
    /// <summary>
    /// Shared empty basket; records are immutable, so sharing it is harmless.
    /// </summary>
    public static CommentBasket Empty { get; } = new();

    public CommentBasket()
    {
        // Entries starts empty rather than null, so readers need no null check.
        Entries = [];
    }

    public IReadOnlyList<CommentBasketEntry> Entries { get; init; }
}

/// <summary>
/// One comment in the basket, anchored to a specific line of a specific
/// file. <see cref="IsStale"/> and <see cref="OnDeletedLine"/> mark a
/// comment whose underlying file or bound line has changed since it was
/// added.
/// </summary>
public sealed record CommentBasketEntry
{
    /// <summary>
    /// The parameterless constructor lets callers build entries with object initializers that must
    /// set the required members.
    /// </summary>
    public CommentBasketEntry() { }

    /// <summary>
    /// Repository-relative path of the file the comment targets.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// The line number the comment is bound to inside <see cref="FilePath"/>.
    /// </summary>
    public required int Line { get; init; }

    public required string Comment { get; init; }

    /// <summary>
    /// Whether the comment's file changed underneath it since it was
    /// added.
    /// </summary>
    public bool IsStale { get; init; }

    /// <summary>
    /// Whether the comment's own bound line no longer exists.
    /// </summary>
    public bool OnDeletedLine { get; init; }

    /// <summary>
    /// Whether the comment is sent with its @-prefix. Defaults to
    /// <c>true</c>.
    /// </summary>
    public bool IncludeAtPrefix { get; init; } = true;
}
