namespace GardaBex.Git;

/// <summary>
/// A parsed diff: the changed files in the order git printed them.
/// </summary>
public sealed record DiffModel(IReadOnlyList<DiffFile> Files)
{
    public static DiffModel Empty { get; } = new(Array.Empty<DiffFile>());
}

/// <summary>
/// One changed file. Path is the new path (the old one for a deleted file); OldPath is set only
/// for Renamed and Copied.
/// </summary>
public sealed record DiffFile(
    String Path,
    String? OldPath,
    DiffFileChangeKind ChangeKind,
    Boolean IsBinary,
    IReadOnlyList<DiffHunk> Hunks);

/// <summary>
/// One hunk: its <c>@@ … @@</c> header line and its body lines.
/// </summary>
public sealed record DiffHunk(String Header, IReadOnlyList<DiffLine> Lines);

/// <summary>
/// One body line without its marker. Context lines carry both numbers, added lines only the new
/// one, deleted lines only the old one.
/// </summary>
public sealed record DiffLine(
    DiffLineKind Kind,
    String Content,
    Int32? OldLineNumber,
    Int32? NewLineNumber,
    DiffOrigin Origin);
