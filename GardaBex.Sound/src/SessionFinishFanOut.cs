using GardaBex.Core;
using GardaBex.Core.Entitlement;
using GardaBex.Core.Notifications;
using Serilog;

namespace GardaBex.Sound;

/// <summary>
/// Shared notification + cue fan-out for a detected session finish.
///
/// Kind routing:
/// <list type="bullet">
///   <item><description><see cref="FinishNotificationKind.TurnEnd"/> → <see cref="INotificationService.NotifyFinish"/>
///   only when <c>Capabilities.TurnEndTaskbarFlash</c> is set.</description></item>
///   <item><description>Every other kind → <see cref="INotificationService.NotifyFinish"/> unconditionally.</description></item>
///   <item><description>Every kind → <see cref="ISoundCueService.PlayFinish"/> when <c>Capabilities.SoundEnabled</c> is set.</description></item>
/// </list>
/// </summary>
public static class SessionFinishFanOut
{
    /// <summary>
    /// Fans a detected finish out to the matching notification service and
    /// cue service. Exceptions from either are caught-and-logged so one
    /// subscriber can never abort the caller's scan.
    /// </summary>
    public static void Fan(
        INotificationService notifications,
        ISoundCueService sounds,
        Session session,
        FinishNotificationKind kind,
        Capabilities capabilities,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(sounds);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(logger);

        // Turn-end notifications only when the taskbar-flash capability allows; other kinds always notify.
        if ((kind != FinishNotificationKind.TurnEnd) || capabilities.TurnEndTaskbarFlash)
        {
            // Each call is wrapped separately, so a notification failure never skips the sound.
            try { notifications.NotifyFinish(session, kind); }
            catch (Exception ex) { logger.Warning(ex, "Notification fan-out threw for session {Session} kind {Kind}.", session.Id, kind); }
        }

        // Cue — gates on SoundEnabled.
        if (capabilities.SoundEnabled)
        {
            try { sounds.PlayFinish(session, kind); }
            catch (Exception ex) { logger.Warning(ex, "Sound fan-out threw for session {Session} kind {Kind}.", session.Id, kind); }
        }
    }
}
