using GardaBex.Persistence;
using Serilog;

namespace GardaBex.Core.ChangeView;

/// <summary>
/// Persists a session's comment basket as <c>comment-basket.json</c> inside
/// the session's correlator directory.
/// </summary>
public sealed class CommentBasketStore : JsonStore<CommentBasket>, ICommentBasketStore
{
    /// <summary>The file name used inside each session's correlator directory.</summary>
    public const string FileName = "comment-basket.json";

    /// <summary>Resolves the on-disk path for a session's comment basket.</summary>
    public static string PathFor(string sessionsRoot, Guid correlator)
        => System.IO.Path.Combine(sessionsRoot, correlator.ToString(), FileName);

    /// <summary>Initializes a new instance of the <see cref="CommentBasketStore"/> class.</summary>
    public CommentBasketStore(string path, IFileSystem fileSystem, ILogger logger)
        : base(path, fileSystem, logger)
    { }

    /// <inheritdoc />
    protected override CommentBasket CreateDefault() => CommentBasket.Empty;

    /// <inheritdoc />
    protected override CommentBasket PostProcess(CommentBasket value)
        => value.Entries is null ? CommentBasket.Empty : value;
}
