/*
 * Checks QuitGuard's decision for three session lists. It asks only when confirmation is on and a
 * session is live, and it counts Starting, Running, Working, Waiting and WaitingForPermission as
 * live but Stopped and Errored as not, even when it does not ask.
 */
using GardaBex.Core;
using GardaBex.UI.MainWindowSupport;

namespace GardaBex.Tests.App;

public sealed class QuitGuardTests
{
    [Theory]
    [InlineData(true, "Stopped,Errored", false, 0)]
    [InlineData(true, "Starting,Running,Working,Waiting,WaitingForPermission,Stopped", true, 5)]
    [InlineData(false, "Working,Waiting", false, 2)]
    public void Quit_asks_only_with_confirmation_on_and_a_live_session_and_reports_the_live_count(
        bool confirmBeforeQuit, string statuses, bool asks, int live)
    {
        // Session.Status is set by SessionManager only (internal to Core).
        var status = typeof(Session).GetProperty(nameof(Session.Status))!;
        var sessions = statuses.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s =>
        {
            var session = new Session();
            status.SetValue(session, Enum.Parse<SessionStatus>(s));
            return session;
        }).ToList();

        Assert.Equal(new QuitGuard.Decision(asks, live), new QuitGuard().Evaluate(sessions, confirmBeforeQuit));
    }
}
