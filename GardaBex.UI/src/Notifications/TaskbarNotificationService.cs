using GardaBex.Core;
using GardaBex.Core.Notifications;

namespace GardaBex.UI.Notifications;

/// <summary>
/// The session-finish notification service. While the main window is not in
/// front, each finish flashes the taskbar button, sets the overlay badge to the number of
/// finishes since the window was last in front, and shows the desktop pop-up through the
/// wrapped pop-up service. <see cref="ClearAll"/> (called when the window comes to the
/// front) removes the badge and the pop-ups and resets the count.
/// </summary>
/// <remarks>
/// Finishes are raised on whichever thread detected them; every call is queued onto the UI
/// thread, where the taskbar COM object lives, so the count needs no lock.
/// </remarks>
public sealed class TaskbarNotificationService : INotificationService
{
    private readonly ITaskbarSurface _taskbar;
    private readonly IWindowFocusProbe _focusProbe;
    private readonly IBadgeIconCache _badges;
    private readonly INotificationService _popups;
    private readonly IDispatcher _dispatcher;

    /// <summary>Finishes shown since the window was last in front; the badge number.</summary>
    private int _unseenCount;

    public TaskbarNotificationService(
        ITaskbarSurface taskbar,
        IWindowFocusProbe focusProbe,
        IBadgeIconCache badges,
        INotificationService popups,
        IDispatcher dispatcher)
    {
        _taskbar = taskbar;
        _focusProbe = focusProbe;
        _badges = badges;
        _popups = popups;
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public void NotifyFinish(Session session, FinishNotificationKind kind)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // The user is looking at the board: the card pulse and the chime are enough.
            if (_focusProbe.IsMainWindowForeground)
            {
                return;
            }

            _unseenCount++;
            _taskbar.Flash();
            _taskbar.SetOverlay(
                _badges.GetIconForCount(_unseenCount),
                _unseenCount == 1 ? "1 session finished" : $"{_unseenCount} sessions finished");
            _popups.NotifyFinish(session, kind);
        });
    }

    /// <inheritdoc />
    public void ClearAll()
    {
        _dispatcher.TryEnqueue(() =>
        {
            _unseenCount = 0;
            _taskbar.ClearOverlay();
            _popups.ClearAll();
        });
    }
}
