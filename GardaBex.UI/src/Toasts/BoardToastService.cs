/*
 * Shows one toast at a time in a shared info bar. Each call cancels the previous auto-dismiss
 * timer, sets title, message and severity on the dispatcher thread, and starts an eight-second
 * timer that closes the bar unless a newer toast cancels it first.
 */
using GardaBex.Core;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Toasts;

public sealed class BoardToastService : IToastService
{
    private readonly IInfoBar _infoBar;
    private readonly IDispatcher _dispatcher;
    private CancellationTokenSource _dismissCts = new();

    public BoardToastService(IInfoBar infoBar, IDispatcher dispatcher)
    {
        _infoBar = infoBar;
        _dispatcher = dispatcher;
    }

    public void ShowSuccess(string title, string body) => Show(title, body, InfoBarSeverity.Success);

    public void ShowError(string title, string body) => Show(title, body, InfoBarSeverity.Error);

    public void ShowInformational(string title, string body) => Show(title, body, InfoBarSeverity.Informational);

    private void Show(string title, string body, InfoBarSeverity severity)
    {
        // Swapping in a fresh source first cancels an older toast's timer, so it cannot close the
        // bar over this one.
        var previousCts = Interlocked.Exchange(ref _dismissCts, new CancellationTokenSource());
        previousCts.Cancel();
        previousCts.Dispose();

        // Captured locally so this timer keeps its own token after a later call replaces the
        // field.
        var cts = _dismissCts;

        _dispatcher.TryEnqueue(() =>
        {
            _infoBar.Title = title;
            _infoBar.Message = body;
            _infoBar.Severity = severity;
            _infoBar.IsOpen = true;
        });

        _ = Task.Run(() => AutoDismissAsync(cts));
    }

    private async Task AutoDismissAsync(CancellationTokenSource cts)
    {
        try
        {
            // Cancellation throws here and skips the close.
            await Task.Delay(TimeSpan.FromSeconds(8), cts.Token).ConfigureAwait(false);
            _dispatcher.TryEnqueue(() => _infoBar.IsOpen = false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
