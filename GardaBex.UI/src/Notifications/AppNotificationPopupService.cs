using GardaBex.Core;
using GardaBex.Core.Notifications;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Serilog;

namespace GardaBex.UI.Notifications;

/// <summary>
/// The desktop pop-up for a session finish, through the Windows App SDK app notifications:
/// one silent pop-up per session (a newer finish replaces the older one; the app plays its
/// own chime), cleared all at once by <see cref="ClearAll"/>. Clicking a pop-up runs the
/// <c>onInvoked</c> callback (bring the window to the front).
/// </summary>
/// <remarks>
/// When registration fails (for example app notifications are unavailable on the machine)
/// every call is a no-op and the taskbar flash and badge still work.
/// </remarks>
public sealed class AppNotificationPopupService : INotificationService, IDisposable
{
    private const string FinishGroup = "session-finish";

    private readonly ILogger _logger;
    private readonly bool _registered;

    public AppNotificationPopupService(Action onInvoked, ILogger logger)
    {
        _logger = logger;
        try
        {
            var manager = AppNotificationManager.Default;
            // Subscribed before Register, so a click while the app runs raises the event in this
            // process instead of launching a new one.
            manager.NotificationInvoked += (_, _) => onInvoked();
            manager.Register();
            _registered = true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "App notifications unavailable; session finishes will not show a desktop pop-up.");
        }
    }

    /// <inheritdoc />
    public void NotifyFinish(Session session, FinishNotificationKind kind)
    {
        if (!_registered) return;
        var body = kind switch
        {
            FinishNotificationKind.PermissionGate => "Needs your permission to continue.",
            FinishNotificationKind.Errored => "Stopped with an error.",
            _ => "Finished its turn.",
        };
        try
        {
            var notification = new AppNotificationBuilder()
                .AddText(string.IsNullOrEmpty(session.Name) ? "Session" : session.Name)
                .AddText(body)
                .SetTag(session.Id.ToString("N"))
                .SetGroup(FinishGroup)
                .MuteAudio()
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Showing the finish pop-up for session {SessionId} failed.", session.Id);
        }
    }

    /// <inheritdoc />
    public void ClearAll()
    {
        if (!_registered) return;
        _ = RemoveAllAsync();
    }

    private async Task RemoveAllAsync()
    {
        try
        {
            await AppNotificationManager.Default.RemoveByGroupAsync(FinishGroup);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Clearing the finish pop-ups failed.");
        }
    }

    /// <summary>Unregisters before the app exits, as app notifications require.</summary>
    public void Dispose()
    {
        if (!_registered) return;
        try
        {
            AppNotificationManager.Default.Unregister();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unregistering app notifications failed.");
        }
    }
}
