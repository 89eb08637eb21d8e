namespace GardaBex.UI;

/// <summary>
/// Marshals an action onto the UI thread.
/// </summary>
public interface IDispatcher
{
    /// <summary>Enqueues <paramref name="action"/> onto the UI thread; false if it cannot be enqueued.</summary>
    bool TryEnqueue(Action action);

    /// <summary>True when the caller is already on the UI thread.</summary>
    bool HasThreadAccess { get; }
}
