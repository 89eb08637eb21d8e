using GardaBex.ConPty;

namespace GardaBex.UI.Terminal;

/// <summary>
/// Contract for one terminal surface: owns the xterm.js WebView2, feeds PTY
/// output bytes into it, forwards keystrokes back to the session, re-attaches when
/// the user switches sessions. Extracted behind an interface so
/// <see cref="Board.BoardViewModel"/>'s attach/detach wiring is unit-testable
/// without a real WinUI/WebView2 environment.
/// </summary>
public interface ITerminalView : IDisposable
{
    /// <summary>
    /// Detach from the previous session (if any) and attach to a new one: replay
    /// its buffered output (if any), forward new keystrokes to
    /// <see cref="IPtySession.WriteAsync"/>, and subscribe to its
    /// <see cref="IPtySession.OutputChunk"/>.
    /// </summary>
    void Attach(IPtySession session);

    /// <summary>Unsubscribe from the current session and drop its WebView2 output.</summary>
    void Detach();

    /// <summary>
    /// Drop any per-session state held for a session that is gone for good
    /// — a no-op for an id this view has never attached to. Distinct from
    /// Detach, which only ends the current, still-live attachment.
    /// </summary>
    void RemoveSession(Guid sessionId);

    /// <summary>Moves keyboard focus into the embedded terminal surface.</summary>
    void Focus();

    /// <summary>
    /// Raised when the surface's size changes — the caller
    /// (BoardViewModel) forwards it to the session.
    /// </summary>
    event EventHandler<TerminalResizedEventArgs>? Resized;

    /// <summary>
    /// Registers the context-percent router and the session's id.
    /// </summary>
    void SetContextRouting(Guid sessionId, IContextRouter contextRouter);

    /// <summary>
    /// Applies the submit-mode chord inversion to the live
    /// surface.
    /// </summary>
    void SetSubmitMode(bool inverted);

    /// <summary>
    /// Called with the attached session's id whenever this view observes a
    /// chord-Enter submit. Null leaves collapsing inert.
    /// </summary>
    Action<Guid>? CollapseOnSubmit { get; set; }

    /// <summary>
    /// Called (no argument) when the configured Minimize chord fires in this
    /// terminal — collapse this window's expanded tile to the
    /// Board. Null leaves the chord inert.
    /// </summary>
    Action? Minimize { get; set; }

    /// <summary>
    /// Called with a 1-based slot (1..9) when the configured RecallSlot1..9
    /// chord fires in this terminal — recall this window's
    /// expanded tile and focus slot N.
    /// </summary>
    Action<int>? RecallSlot { get; set; }

    /// <summary>
    /// Called with the attached session's id when the configured Interrupt chord
    /// fires in this terminal — the view-model sends the control
    /// character to that session.
    /// </summary>
    Action<Guid>? Interrupt { get; set; }

    /// <summary>
    /// Called with the attached session's id when the configured RestartSession chord
    /// fires in this terminal — the view-model restarts that session.
    /// </summary>
    Action<Guid>? RestartSession { get; set; }

    /// <summary>
    /// Applies a new per-window visual appearance (colors, font family, font size
    /// and line height) to the session's terminal surface, on the UI thread.
    /// </summary>
    void SetAppearance(Guid sessionId, string foreground, string background,
        string? fontFamily, int fontSize, double lineHeight);
}
