/*
 * Checks how TaskbarNotificationService reacts to finished sessions, using one recording object
 * that plays every window-side role the service needs, including reporting whether the main window
 * is in front. Each call appends a readable entry, so the whole sequence of flashes, badges and
 * pop-ups is compared at once.
 */
using GardaBex.Core;
using GardaBex.Core.Notifications;
using GardaBex.UI;
using GardaBex.UI.Notifications;

namespace GardaBex.Tests.Board;

public sealed class TaskbarNotificationServiceTests
{
    private sealed class Window : ITaskbarSurface, IWindowFocusProbe, IBadgeIconCache, INotificationService, IDispatcher
    {
        public List<string> Calls { get; } = [];
        public bool IsMainWindowForeground { get; set; }
        public bool HasThreadAccess => true;
        public bool TryEnqueue(Action action) { action(); return true; }
        /// <summary>
        /// The icon handle equals the count, so the badge entries show the number the service asked
        /// for.
        /// </summary>
        public nint GetIconForCount(int count) => count;
        public void Flash() => Calls.Add("flash");
        public void SetOverlay(nint hIcon, string description) => Calls.Add($"badge {hIcon}: {description}");
        public void ClearOverlay() => Calls.Add("clear badge");
        public void NotifyFinish(Session session, FinishNotificationKind kind) => Calls.Add($"pop-up {kind}");
        public void ClearAll() => Calls.Add("clear pop-ups");
    }

    [Fact]
    public void Finishes_flash_and_count_on_the_badge_only_while_the_window_is_not_in_front_and_clearing_resets_the_count()
    {
        // The window starts in front, so the first finish adds no entry at all.
        var window = new Window { IsMainWindowForeground = true };
        var service = new TaskbarNotificationService(window, window, window, window, window);
        var session = new Session();
        service.NotifyFinish(session, FinishNotificationKind.TurnEnd);
        window.IsMainWindowForeground = false;
        service.NotifyFinish(session, FinishNotificationKind.TurnEnd);
        // The second unseen finish raises the badge to 2.
        service.NotifyFinish(session, FinishNotificationKind.PermissionGate);
        // Clearing resets the count, so the next finish badges 1 again rather than 3.
        service.ClearAll();
        service.NotifyFinish(session, FinishNotificationKind.Errored);
        Assert.Equal(
            ["flash", "badge 1: 1 session finished", "pop-up TurnEnd",
             "flash", "badge 2: 2 sessions finished", "pop-up PermissionGate",
             "clear badge", "clear pop-ups",
             "flash", "badge 1: 1 session finished", "pop-up Errored"],
            window.Calls);
    }
}
