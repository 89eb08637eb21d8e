namespace GardaBex.Core.ChangeView;

/// <summary>
/// Persists a session's <see cref="CommentBasket"/>.
/// </summary>
public interface ICommentBasketStore
{
    /// <summary>Loads the persisted basket, or returns an empty basket when none exists.</summary>
    Task<CommentBasket> LoadAsync(CancellationToken ct = default);

    /// <summary>Persists the given basket, replacing any prior one.</summary>
    Task SaveAsync(CommentBasket value, CancellationToken ct = default);
}
