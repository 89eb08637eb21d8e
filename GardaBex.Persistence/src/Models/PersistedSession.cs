/*
 * Immutable record of one session's stored state: identity, working directory and optional
 * worktree and branch, board placement, terminal appearance, notification flags, resume data and
 * model settings. All properties are init-only, so a changed session is a new instance made with a
 * with-expression.
 */
namespace GardaBex.Persistence.Models;

public sealed record PersistedSession
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Name and WorkingDirectory default to empty strings, so they are never null unless set that
    /// way.
    /// </summary>
    public string WorkingDirectory { get; init; } = string.Empty;
    public string? WorktreePath { get; init; }
    public string? Branch { get; init; }
    /// <summary>
    /// Defaults to Origin, so a session created without a position still has a non-null placement.
    /// </summary>
    public PersistedBoardPosition BoardPosition { get; init; } = PersistedBoardPosition.Origin;
    public bool SkipPermissions { get; init; }
    public int? SlotNumber { get; init; }
    public string? TerminalForeground { get; init; }
    public string? TerminalBackground { get; init; }
    public string? TerminalFontFamily { get; init; }
    public int? TerminalFontSize { get; init; }
    public double? TerminalLineHeight { get; init; }
    public string? AccentColor { get; init; }
    public string? SkinId { get; init; }
    public bool NotifyOnFinish { get; init; }
    public bool IsUnseen { get; init; }

    // Claude Code resume: last captured conversation id, the working
    // directory that conversation lives in, and whether it has real content.
    public string? LastClaudeSessionId { get; init; }
    public string? LastClaudeSessionCwd { get; init; }
    public bool LastClaudeSessionHasTurn { get; init; }

    public string? Model { get; init; }
    public string? Effort { get; init; }
}
