/*
 * Projects one session card view model into a SessionContractV1 record, with two helpers that fill
 * the context meter and permission mode parts. Build rejects a null card and formats the session
 * Guid once, using that string both as the record's Id and as the input for its color hue. It
 * turns empty optional strings into null and takes the status-change time from the caller as Unix
 * milliseconds.
 */
using GardaBex.Core;
using GardaBex.Skins;
using GardaBex.UI.Controls;

namespace GardaBex.UI.Board;

/// <summary>
/// Pure projection of a UI <see cref="SessionCardViewModel"/> into
/// <see cref="SessionContractV1"/>. No I/O, no observable state.
/// </summary>
public static class SessionContractMapper
{
    public static SessionContractV1 Build(
        SessionCardViewModel card,
        long statusChangedAtUnixMs,
        bool showUnseenMarker = true)
    {
        ArgumentNullException.ThrowIfNull(card);

        // The "D" format (hyphenated, no braces) is the form both Id and ColorHue receive, so the
        // hue stays tied to this exact string.
        var sessionId = card.SessionId.ToString("D");
        var colorHue = ColorHue.FromId(sessionId);
        var context = BuildContext(card);
        var permissionMode = BuildPermissionMode(card.PermissionMode);
        // A card in slot 3 yields "Ctrl+3"; a card with no slot gets no chord.
        var hotkeyHint = card.SlotNumber is int slot ? $"Ctrl+{slot}" : null;

        // Empty Branch, Worktree, Model, Effort and AccentColor become null, so consumers see one
        // absent value rather than two; Unseen is true only when the caller allows the marker and
        // the card is unseen.
        return new SessionContractV1(
            Id: sessionId,
            ColorHue: colorHue,
            Name: card.Name,
            Status: card.Status.ToString(),
            StatusChangedAt: statusChangedAtUnixMs,
            WorkingDirectory: card.WorkingDirectoryFull,
            WorkingDirectoryDisplay: card.WorkingDirectoryDisplay,
            Branch: string.IsNullOrEmpty(card.Branch) ? null : card.Branch,
            Worktree: string.IsNullOrEmpty(card.WorktreePath) ? null : card.WorktreePath,
            Context: context,
            PermissionMode: permissionMode,
            JustCleared: card.IsJustCleared,
            NotifyOnFinish: card.NotifyOnFinish,
            SlotChord: hotkeyHint,
            BranchReconciling: card.BranchReconciling,
            BranchLookupFailed: card.BranchLookupFailed,
            Model: string.IsNullOrEmpty(card.Model) ? null : card.Model,
            Effort: string.IsNullOrEmpty(card.Effort) ? null : card.Effort,
            AccentColor: string.IsNullOrEmpty(card.AccentColor) ? null : card.AccentColor,
            BackgroundTaskCount: card.BackgroundTaskCount,
            Unseen: showUnseenMarker && card.IsUnseen);
    }

    private static SessionContractContext BuildContext(SessionCardViewModel card)
    {
        var meter = card.ContextMeter;
        // A card with no meter still gets a context: 0 percent, not stale, no trailing text.
        if (meter is null)
        {
            return new SessionContractContext(0d, false, null);
        }
        return new SessionContractContext(meter.Percent, meter.IsStale, meter.TrailingText);
    }

    /// <summary>
    /// Known modes map to a Segoe glyph, label and tone (bypass is Tone=danger), unknown modes
    /// surface the raw value with a warning chip, and blank yields a neutral empty state.
    /// </summary>
    private static SessionContractPermissionMode BuildPermissionMode(string mode)
    {
        // Matching is exact and case-sensitive, so "Plan" falls to the last arm and appears as a
        // "Plan" label in the warning tone.
        return mode switch
        {
            "default" => new SessionContractPermissionMode("\uE72E", "ask", "normal"),
            "acceptEdits" => new SessionContractPermissionMode("\uE70F", "auto-edit", "normal"),
            "plan" => new SessionContractPermissionMode("\uE8FD", "plan", "normal"),
            "auto" => new SessionContractPermissionMode("\uE713", "auto", "normal"),
            "bypassPermissions" => new SessionContractPermissionMode("\uE7BA", "BYPASS", "danger"),
            "" or null => new SessionContractPermissionMode(string.Empty, string.Empty, "normal"),
            _ => new SessionContractPermissionMode("\uE783", mode, "warning"),
        };
    }
}
