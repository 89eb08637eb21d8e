using GardaBex.UI;

namespace GardaBex.Tests.UI;

/// <summary>
/// The dispatcher seam the program hands its view models, running each action at once. The lock
/// serialises the actions the way the one UI thread does, so work raised from two thread-pool
/// continuations never edits a collection at the same time.
/// </summary>
internal sealed class InlineDispatcher : IDispatcher
{
    private readonly object _uiThread = new();

    public bool HasThreadAccess => false;

    public bool TryEnqueue(Action action)
    {
        lock (_uiThread) action();
        return true;
    }
}
