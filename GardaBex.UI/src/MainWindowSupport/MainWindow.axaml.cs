using System;
using System.Collections.Generic;
using System.Linq;
using GardaBex.Core;

namespace GardaBex.UI.MainWindowSupport;

internal sealed class QuitGuard
{
    public Decision Evaluate(
        IReadOnlyList<Session> sessions,
        bool confirmBeforeQuit)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // Only Stopped and Errored count as inactive; every other status, including ones
        // added later, counts as active.
        var activeCount = sessions.Count(
            static s => s.Status is not SessionStatus.Stopped and not SessionStatus.Errored);
        // The count is returned even when the dialog is turned off, so callers can still show it.
        return new Decision(confirmBeforeQuit && activeCount > 0, activeCount);
    }

    public sealed record Decision(bool ShouldShowDialog, int ActiveSessionCount);
}
