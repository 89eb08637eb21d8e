using GardaBex.UI;
using Microsoft.UI.Dispatching;

namespace GardaBex.App;

/// <summary>
/// <see cref="IDispatcher"/> over the UI thread's <see cref="DispatcherQueue"/>.
/// </summary>
internal sealed class DispatcherQueueAdapter : IDispatcher
{
    private readonly DispatcherQueue _queue;

    public DispatcherQueueAdapter(DispatcherQueue queue) => _queue = queue;

    public bool TryEnqueue(Action action) => _queue.TryEnqueue(() => action());

    public bool HasThreadAccess => _queue.HasThreadAccess;
}
