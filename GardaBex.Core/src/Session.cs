using GardaBex.ConPty;

namespace GardaBex.Core;

/// <summary>
/// Mutable state for one terminal card. Most setters are internal, so only this assembly changes
/// them. EffectiveTerminalBackground and NotifyOnFinish are the publicly settable exceptions.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// Each instance gets a fresh Guid unless an object initializer supplies one. It is init-only,
    /// so it cannot change after construction.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Name and WorkingDirectory are never null by default; they start empty until assigned.
    /// </summary>
    public string Name { get; internal set; } = string.Empty;
    public string WorkingDirectory { get; internal set; } = string.Empty;
    public string? WorktreePath { get; internal set; }
    public string? Branch { get; internal set; }
    /// <summary>
    /// Init-only, so it is fixed when the session is created, unlike the settings with internal
    /// setters.
    /// </summary>
    public bool SkipPermissions { get; init; }
    /// <summary>
    /// Null by default, so a session need not hold a slot.
    /// </summary>
    public int? SlotNumber { get; internal set; }
    /// <summary>
    /// BoardPosition is a value type, so reading or assigning it copies the coordinates.
    /// </summary>
    public BoardPosition BoardPosition { get; internal set; } = BoardPosition.Origin;
    /// <summary>
    /// Null means no per-terminal override, and EffectiveTerminalBackground then falls back to the
    /// skin or theme value.
    /// </summary>
    public string? TerminalForeground { get; internal set; }
    public string? TerminalBackground { get; internal set; }
    public string? TerminalFontFamily { get; internal set; }
    public int? TerminalFontSize { get; internal set; }
    public double? TerminalLineHeight { get; internal set; }
    /// <summary>ARGB hex (#AARRGGBB) for the card accent notch on the deck lane. Null = no accent.</summary>
    public string? AccentColor { get; internal set; }
    /// <summary>Per-terminal skin id (e.g. "phosphor", "hearth", "forge", "glass", "signal"). Null = inherit the global board skin.</summary>
    public string? SkinId { get; internal set; }

    /// <summary>
    /// Runtime-resolved terminal background: the per-terminal override, else
    /// the active skin's background, else the theme default. Populated by the
    /// renderer; never persisted. Drives the card strip tints so a re-skin and
    /// a per-terminal override each restrip the card they read through.
    /// </summary>
    public string? EffectiveTerminalBackground { get; set; }
    /// <summary>
    /// Starts at Guid.Empty rather than a fresh Guid, so an unassigned value is distinguishable
    /// from an assigned one.
    /// </summary>
    public Guid Correlator { get; internal set; } = Guid.Empty;
    /// <summary>
    /// No initializer, so a new session starts at the enum's zero value.
    /// </summary>
    public SessionStatus Status { get; internal set; }
    public int BackgroundTaskCount { get; internal set; }
    public string? LastError { get; internal set; }
    /// <summary>
    /// Null until a PTY session is assigned.
    /// </summary>
    public IPtySession? PtySession { get; internal set; }
    public string? PermissionMode { get; internal set; }
    /// <summary>
    /// Selected Claude model alias or full ID (e.g. "sonnet", "opus",
    /// "claude-haiku-4-5"). Null = no --model flag passed; CLI uses its default.
    /// </summary>
    public string? Model { get; internal set; }

    /// <summary>
    /// Claude reasoning effort level: low / medium / high / xhigh / max.
    /// Null = no --effort flag passed; CLI uses its default.
    /// High latency reasoning levels can look like hangs because output may
    /// not appear until the response completes.
    /// </summary>
    public string? Effort { get; internal set; }

    /// <summary>Per-session ping when this session transitions to Idle/Error. Default off.</summary>
    public bool NotifyOnFinish { get; set; }

    /// <summary>
    /// Per-terminal toast-unseen flag. Set true by ApplyHookEvent when a Stop/SubagentStop or
    /// StopFailure hook lands for this session; cleared by TerminalClickReducer on selection.
    /// Drives both the terminal card's ring and the deck-edge tab's unseen-dot.
    /// </summary>
    public bool IsUnseen { get; internal set; }

    /// <summary>
    /// Claude CLI's <c>session_id</c> (= JSONL filename basename) from the most recent
    /// SessionStart hook payload, or null if none has fired yet this process lifetime.
    /// Memory only — never persisted; on app restart the value starts null until the
    /// next hook fires. The JSONL fallback in <see cref="SessionResolver"/> covers the
    /// post-restart window.
    /// </summary>
    public string? LastClaudeSessionId { get; internal set; }

    /// <summary>
    /// Claude CLI's <c>cwd</c> from the SessionStart hook payload — i.e. the directory
    /// Claude actually launched in, which equals the effective terminal working directory
    /// at that instant. Needed to derive the JSONL path for <see cref="LastClaudeSessionId"/>.
    /// </summary>
    public string? LastClaudeSessionCwd { get; internal set; }

    /// <summary>
    /// Whether the <see cref="LastClaudeSessionId"/> has at least one observed turn (a
    /// SessionStart hook). Drives the resume eligibility gate in <see cref="SessionResolver"/>.
    /// </summary>
    public bool LastClaudeSessionHasTurn { get; internal set; }

    /// <summary>
    /// True if this terminal was spawned with <c>claude --resume &lt;claude-id&gt;</c>
    /// rather than a fresh <c>claude</c>. Set by <see cref="ResumeFlagDecider"/> at spawn
    /// time. With the mixed flow (synchronous decide, async refresh), this flag controls
    /// which branch the engine's <c>ClaudeSessionPathResolvedReducer</c> takes when the
    /// async JSONL scan resolves:
    /// - <c>true</c> + id changed → emit <c>UpdateSessionIdForFutureRestart</c>
    ///   (id stamped on model, but no <see cref="PendingRelaunch"/> — card's displayed
    ///   terminal stays at its existing --resume rendering, conversation history preserved).
    /// - <c>false</c> + resolver Restart → emit <c>AttachPendingRelaunch</c> with
    ///   <c>--resume &lt;newId&gt;</c>; <see cref="AppViewModel"/> tears down and respawns
    ///   in-place so a late-arriving scan can rescue a card that didn't use --resume at
    ///   auto-spawn time.
    /// </summary>
    public bool SpawnedWithResume { get; internal set; }

    /// <summary>
    /// Whether the live Claude process in this terminal has observed a turn
    /// after its current spawn.
    /// </summary>
    public bool TurnObservedSinceSpawn { get; internal set; }

    /// <summary>
    /// True while a user-initiated branch switch is in flight
    /// (<see cref="BranchPromptPipeline.RunAsync"/> entry until ApplyChangeToExistingSession
    /// or ApplyChangeToNewSession returns). Keeps the card's top bar in a "reconciling"
    /// state so the user sees the display switch to the new branch immediately — even
    /// before <c>ClaudeSessionPathResolvedReducer</c> stamps <c>Branch</c> from the inner
    /// <c>git_status</c> result. Memory only, never persisted.
    /// </summary>
    public bool BranchReconciling { get; internal set; }

    /// <summary>
    /// Set when the user-initiated branch lookup failed after the CD/spawn committed
    /// (i.e. <c>ApplyChangeToExistingSession</c> or <c>ApplyChangeToNewSession</c> returned
    /// <c>LookupFailed</c> because git_status came back NotFound). When true, the deck
    /// button reads <c>Retry</c> instead of <c>Finish</c> as a cue to re-probe.
    /// Cleared by the next clean branch lookup. Memory only, not persisted.
    /// </summary>
    public bool BranchLookupFailed { get; internal set; }

    /// <summary>
    /// True while the user-initiated rebind pipeline is in flight. Independent of
    /// <see cref="BranchReconciling"/>. Memory only, never persisted.
    /// </summary>
    public bool RebindInFlight { get; internal set; }

}
