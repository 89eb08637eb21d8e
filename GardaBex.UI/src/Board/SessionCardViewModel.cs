/*
 * Presents one session as bindable state for a board card and a sidebar entry. The constructor
 * seeds fields from a Session, copies the rest through UpdateFrom and subscribes to SessionManager
 * events. Each event handler drops events for other sessions and moves the write onto the
 * dispatcher thread when needed; Dispose removes the subscriptions. Paths, permission mode, model
 * id and context token counts become display strings, visibilities and a QuotaMeterViewModel
 * through computed properties, and their change notices are chained from the fields they read.
 * Edits to accent color, skin and the finish bell are written back to the manager's Session and
 * persisted.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardaBex.Core;
using GardaBex.UI.Controls;
using GardaBex.Git;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Windows.UI.Text;
using GardaBex.Core.Events;
using GardaBex.Persistence.Models;

namespace GardaBex.UI.Board;

/// <summary>
/// ViewModel for a SessionCard. Exposes session data as observable properties.
/// </summary>
public sealed partial class SessionCardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Called with SessionId by RemoveSessionCommand; when null, the command does nothing.
    /// </summary>
    private readonly Action<Guid>? _requestRemove;
    private readonly GardaBex.Git.IGitService? _gitService;
    private readonly SessionManager? _sessionManager;
    /// <summary>
    /// Used to move event-driven writes and the just-cleared timer callback onto the dispatcher's
    /// thread; when null, writes happen on whichever thread raised them.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// Replaced as a whole by UpdateContextMeterSettings and read again on every ContextMeter get.
    /// </summary>
    private ContextMeterSettings _contextMeterSettings;
    /// <summary>
    /// Owns the timer for the current just-cleared badge. Each MarkJustCleared call swaps in a new
    /// source, so an older timer can tell that it has been superseded.
    /// </summary>
    private CancellationTokenSource? _justClearedCts;

    public Guid SessionId { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _workingDirectoryDisplay = string.Empty;

    [ObservableProperty]
    private string _workingDirectoryFull = string.Empty;

    [ObservableProperty]
    private string? _branch;

    [ObservableProperty]
    private string? _worktreePath;

    /// <summary>
    /// Status drives both StatusText and IsBindingChangeEnabled, so both are re-raised when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsBindingChangeEnabled))]
    private SessionStatus _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubagentsWorking))]
    [NotifyPropertyChangedFor(nameof(SubagentsWorkingVisibility))]
    private int _backgroundTaskCount;

    [ObservableProperty]
    private double _x;

    [ObservableProperty]
    private double _y;

    [ObservableProperty]
    private bool _isRemoving;

    [ObservableProperty]
    private bool _isHovered;

    /// <summary>
    /// A null SlotNumber hides the chord badge; any value shows it with the label from
    /// SlotChordLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SlotChordVisibility))]
    [NotifyPropertyChangedFor(nameof(SlotChordLabel))]
    private int? _slotNumber;

    [ObservableProperty]
    private string? _terminalForeground;

    [ObservableProperty]
    private string? _terminalBackground;

    [ObservableProperty]
    private string? _terminalFontFamily;

    [ObservableProperty]
    private int? _terminalFontSize;

    [ObservableProperty]
    private double? _terminalLineHeight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccentColorVisibility))]
    private string? _accentColor;

    [ObservableProperty]
    private string? _skinId;

    /// <summary>
    /// Visibility of the accent color swatch in the sidebar.
    /// </summary>
    public Visibility AccentColorVisibility =>
        string.IsNullOrEmpty(AccentColor) ? Visibility.Collapsed : Visibility.Visible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JustClearedVisibility))]
    private bool _isJustCleared;

    /// <summary>
    /// How long the badge set by MarkJustCleared stays visible before its timer clears it.
    /// </summary>
    internal static readonly TimeSpan JustClearedDuration = TimeSpan.FromSeconds(4);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnseenVisibility))]
    [NotifyPropertyChangedFor(nameof(NameFontWeight))]
    private bool _isUnseen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BranchReconcilingVisibility))]
    private bool _branchReconciling;

    /// <summary>
    /// Besides its visibility, this flag gates RefreshBranchCommand. The command can run only while
    /// a lookup has failed, and CanExecute is re-queried whenever the flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BranchLookupFailedVisibility))]
    [NotifyPropertyChangedFor(nameof(IsRefreshBranchEnabled))]
    [NotifyCanExecuteChangedFor(nameof(RefreshBranchCommand))]
    private bool _branchLookupFailed;

    [ObservableProperty]
    private bool _rebindInFlight;

    public Visibility UnseenVisibility => IsUnseen ? Visibility.Visible : Visibility.Collapsed;
    public FontWeight NameFontWeight => IsUnseen ? FontWeights.Bold : FontWeights.Normal;
    public Visibility BranchReconcilingVisibility => BranchReconciling ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BranchLookupFailedVisibility => BranchLookupFailed ? Visibility.Visible : Visibility.Collapsed;
    public bool IsRefreshBranchEnabled => BranchLookupFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BellVisibility))]
    private bool _notifyOnFinish;

    /// <summary>
    /// The three context values feed BuildContextMeter. Each change re-raises ContextMeter, and the
    /// meter stays null until all three are set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextMeter))]
    private double? _contextPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextMeter))]
    private long? _contextTokensUsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextMeter))]
    private long? _contextTokensTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PermissionModeText), nameof(PermissionModeGlyph), nameof(PermissionModeBrushKey), nameof(PermissionModeVisibility))]
    private string? _permissionMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisplay), nameof(ModelVisibility))]
    private string? _model;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffortVisibility))]
    private string? _effort;

    public bool IsModelKnown => !string.IsNullOrEmpty(Model);
    public bool IsEffortKnown => !string.IsNullOrEmpty(Effort);
    public string ModelDisplay => ToFriendlyModel(Model);
    public Visibility ModelVisibility => IsModelKnown ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EffortVisibility => IsEffortKnown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The id is lowercased first. If it starts with the checked prefix and splits on dashes into
    /// at least four parts, parts 1 to 3 become "Family major.minor", with only the first letter
    /// capitalised. For example, parts prefix, "foo", "3", "5", "x" give "Foo 3.5". Otherwise the
    /// string goes to the alias switch below.
    /// </summary>
    internal static string ToFriendlyModel(string? rawModelId)
    {
        if (string.IsNullOrEmpty(rawModelId)) return string.Empty;
        var low = rawModelId.ToLowerInvariant();
        if (low.StartsWith("claude-", StringComparison.Ordinal))
        {
            var parts = low.Split('-');
            if (parts.Length >= 4)
            {
                var family = parts[1];
                var name = char.ToUpperInvariant(family[0]) + family.Substring(1);
                return $"{name} {parts[2]}.{parts[3]}";
            }
        }
        // This switch tests the original string, not the lowercased copy, so only the exact
        // lowercase aliases are renamed. Anything else, including already-capitalised names, is
        // returned unchanged.
        return rawModelId switch
        {
            "default" => "Default",
            "sonnet" => "Sonnet",
            "haiku" => "Haiku",
            "opus" => "Opus",
            _ => rawModelId,
        };
    }

    /// <summary>
    /// A new meter is built on every read, so bindings see new values only when ContextMeter change
    /// is raised. That happens through the three context setters, SetContextStale and
    /// UpdateContextMeterSettings.
    /// </summary>
    public QuotaMeterViewModel? ContextMeter => BuildContextMeter();

    /// <summary>
    /// A plain field, not an observable property; its changes reach the UI only through the
    /// ContextMeter notification raised alongside them.
    /// </summary>
    bool _contextIsStale;

    /// <summary>
    /// Known modes map to short labels, and any unknown non-empty mode is shown verbatim.
    /// </summary>
    public string PermissionModeText => PermissionMode switch
    {
        "default" => "ask",
        "acceptEdits" => "auto-edit",
        "plan" => "plan",
        "auto" => "auto",
        "bypassPermissions" => "BYPASS",
        null or "" => string.Empty,
        var other => other,
    };

    /// <summary>
    /// Each known mode has its own glyph. Every unknown non-empty mode shares one fallback glyph,
    /// and an empty or null mode gets none.
    /// </summary>
    public string PermissionModeGlyph => PermissionMode switch
    {
        "default" => "\uE72E",
        "acceptEdits" => "\uE70F",
        "plan" => "\uE7C3",
        "auto" => "\uE713",
        "bypassPermissions" => "\uE7BA",
        null or "" => string.Empty,
        _ => "\uE783",
    };

    /// <summary>
    /// Unknown non-empty modes get the error-text brush key so they stand apart from the known
    /// modes, and bypassPermissions gets its own key.
    /// </summary>
    public string PermissionModeBrushKey => PermissionMode switch
    {
        "default" or "acceptEdits" or "plan" or "auto" => "TextFillColorSecondaryBrush",
        "bypassPermissions" => "StatusBypassBrush",
        "" or null => "TextFillColorSecondaryBrush",
        _ => "SystemControlErrorTextForegroundBrush",
    };

    public Visibility PermissionModeVisibility =>
        string.IsNullOrEmpty(PermissionMode) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Display-friendly worktree path (last 2 segments).
    /// </summary>
    public string? WorktreeDisplay => WorktreePath is not null ? ComputeLastTwoSegments(WorktreePath) : null;

    /// <summary>Directory line shown in the sidebar card (root-relative).</summary>
    public string SidebarDirectoryLine =>
        string.IsNullOrEmpty(WorkingDirectoryFull)
            ? string.Empty
            : !string.IsNullOrEmpty(WorktreePath)
                ? ComputeRelativePath(WorktreePath!, WorkingDirectoryFull)
                : ComputeLastSegment(WorkingDirectoryFull);

    /// <summary>Branch line shown under the directory in the sidebar card.</summary>
    public string SidebarBranchLine => Branch ?? string.Empty;

    /// <summary>
    /// The sidebar visibilities raise no notices of their own; OnWorkingDirectoryFullChanged,
    /// OnWorktreePathChanged and OnBranchChanged raise them together with the lines they read.
    /// </summary>
    public Visibility SidebarDirectoryVisibility =>
        string.IsNullOrEmpty(SidebarDirectoryLine) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility SidebarBranchVisibility =>
        string.IsNullOrEmpty(SidebarBranchLine) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility BranchVisibility => string.IsNullOrEmpty(Branch) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WorktreeVisibility => string.IsNullOrEmpty(WorktreePath) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// True unless the session is Stopped or still Starting.
    /// </summary>
    public bool IsBindingChangeEnabled => Status is not (SessionStatus.Stopped or SessionStatus.Starting);

    /// <summary>
    /// Any status value not listed falls back to "Stopped".
    /// </summary>
    public string StatusText => Status switch
    {
        SessionStatus.Starting => "Starting…",
        SessionStatus.Stopped => "Stopped",
        SessionStatus.Working => "Working",
        SessionStatus.WaitingForPermission => "Permission",
        SessionStatus.Errored => "Error",
        SessionStatus.Waiting => "Waiting",
        SessionStatus.Running => "Running",
        _ => "Stopped"
    };

    /// <summary>
    /// BackgroundTaskCount is set only through UpdateFrom, and any count above zero shows the
    /// indicator.
    /// </summary>
    public bool SubagentsWorking => BackgroundTaskCount > 0;

    public Visibility SubagentsWorkingVisibility => SubagentsWorking ? Visibility.Visible : Visibility.Collapsed;

    public Visibility BellVisibility => NotifyOnFinish ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Nothing in this class calls RaisePulseFinish; the event fires only when an outside caller
    /// invokes it.
    /// </summary>
    public event EventHandler? PulseFinishRequested;
    public void RaisePulseFinish() => PulseFinishRequested?.Invoke(this, EventArgs.Empty);

    public Visibility JustClearedVisibility => IsJustCleared ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SlotChordVisibility => SlotNumber is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Invariant culture keeps the digits in a fixed form whatever the user's locale; slot 3 gives
    /// "Strg+3".
    /// </summary>
    public string SlotChordLabel => SlotNumber is { } slot ? $"Strg+{slot.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : string.Empty;

    /// <summary>
    /// Like PulseFinishRequested, this event fires only through RaiseSlotPulse.
    /// </summary>
    public event EventHandler? SlotPulseRequested;
    public void RaiseSlotPulse() => SlotPulseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Only session is required. Without a manager there are no live updates and no write-back;
    /// without a git service, the dropdown loaders return empty lists.
    /// </summary>
    public SessionCardViewModel(
        Session session,
        Action<Guid>? requestRemove = null,
        GardaBex.Git.IGitService? gitService = null,
        ContextMeterSettings? contextMeterSettings = null,
        SessionManager? sessionManager = null,
        IDispatcher? dispatcher = null)
    {
        SessionId = session.Id;
        _requestRemove = requestRemove;
        _gitService = gitService;
        _sessionManager = sessionManager;
        _dispatcher = dispatcher;
        // A default settings object is used when none is passed, so BuildContextMeter never reads
        // null settings.
        _contextMeterSettings = contextMeterSettings ?? new ContextMeterSettings();

        // Initialize cached properties before UpdateFrom
        _x = session.BoardPosition.X;
        _y = session.BoardPosition.Y;
        // Writing backing fields directly raises no notifications and skips the partial change
        // hooks, so construction cannot persist anything. UpdateFrom then finds equal values for
        // these properties and stays quiet about them.
        _permissionMode = session.PermissionMode;
        _model = session.Model;
        _effort = session.Effort;
        // X, Y, SlotNumber and the terminal colours are set only here; UpdateFrom does not refresh
        // them.
        _slotNumber = session.SlotNumber;
        _terminalForeground = session.TerminalForeground;
        _terminalBackground = session.TerminalBackground;
        _terminalFontFamily = session.TerminalFontFamily;
        _terminalFontSize = session.TerminalFontSize;
        _terminalLineHeight = session.TerminalLineHeight;
        _accentColor = session.AccentColor;
        _skinId = session.SkinId;
        _notifyOnFinish = session.NotifyOnFinish;

        // UpdateFrom goes through the public setters, so the remaining fields raise notifications
        // and update their dependent properties.
        UpdateFrom(session);

        // The manager raises these events for every session, which is why each handler filters by
        // SessionId; the subscriptions last until Dispose.
        if (_sessionManager is not null)
        {
            _sessionManager.SessionPermissionModeChanged += OnSessionPermissionModeChanged;
            _sessionManager.SessionModelChanged += OnSessionModelChanged;
            _sessionManager.SessionEffortChanged += OnSessionEffortChanged;
            _sessionManager.SessionBranchChanged += OnSessionBranchChanged;
            _sessionManager.SessionBranchLookupFailed += OnSessionBranchLookupFailed;
            _sessionManager.SessionBranchStateChanged  += OnSessionBranchStateChanged;
            _sessionManager.SessionUnseenChanged += OnSessionUnseenChanged;
        }
    }

    /// <summary>
    /// Removes the seven handlers added in the constructor, so the manager stops calling into this
    /// object. It then cancels any pending just-cleared timer and nulls the field, so a late
    /// callback fails its identity check.
    /// </summary>
    public void Dispose()
    {
        if (_sessionManager is not null)
        {
            _sessionManager.SessionPermissionModeChanged -= OnSessionPermissionModeChanged;
            _sessionManager.SessionModelChanged -= OnSessionModelChanged;
            _sessionManager.SessionEffortChanged -= OnSessionEffortChanged;
            _sessionManager.SessionBranchChanged -= OnSessionBranchChanged;
            _sessionManager.SessionBranchLookupFailed -= OnSessionBranchLookupFailed;
            _sessionManager.SessionBranchStateChanged  -= OnSessionBranchStateChanged;
            _sessionManager.SessionUnseenChanged -= OnSessionUnseenChanged;
        }
        _justClearedCts?.Cancel();
        _justClearedCts?.Dispose();
        _justClearedCts = null;
    }

    /// <summary>
    /// New settings can change the limit and thresholds, so ContextMeter is re-raised even though
    /// no context value changed.
    /// </summary>
    public void UpdateContextMeterSettings(ContextMeterSettings settings)
    {
        _contextMeterSettings = settings;
        OnPropertyChanged(nameof(ContextMeter));
    }

    internal bool IsContextStale => _contextIsStale;

    internal void SetContextValues(double percent, long used, long total)
    {
        // The stale flag is cleared before the setters run, so the meters rebuilt by their
        // notifications already report fresh data.
        _contextIsStale = false;
        ContextPercent = percent;
        ContextTokensUsed = used;
        ContextTokensTotal = total;
    }

    internal void SetContextStale()
    {
        // The last values are kept but marked stale; the notification rebuilds the meter with
        // IsStale true.
        _contextIsStale = true;
        OnPropertyChanged(nameof(ContextMeter));
    }

    public void MarkJustCleared()
    {
        // Cancelling the previous timer first means only the newest call can end the badge.
        _justClearedCts?.Cancel();
        _justClearedCts?.Dispose();

        _contextIsStale = false;
        // Clearing the three values makes ContextMeter null until fresh numbers arrive.
        ContextPercent = null;
        ContextTokensUsed = null;
        ContextTokensTotal = null;

        IsJustCleared = true;
        var cts = new CancellationTokenSource();
        _justClearedCts = cts;
        var token = cts.Token;
        // The continuation runs on the thread pool, hence the dispatcher hop. Comparing the field
        // with cts stops a superseded timer, or one that outlived Dispose, from hiding the badge.
        // For example, calls at 0 s and 2 s cancel the first timer, so the badge stays until 6 s.
        _ = Task.Delay(JustClearedDuration, token).ContinueWith(t =>
        {
            // A cancelled delay completes as cancelled; the token check also catches a
            // cancellation that races with completion.
            if (t.IsCanceled || token.IsCancellationRequested) return;
            if (_dispatcher is null || _dispatcher.HasThreadAccess)
            {
                if (_justClearedCts == cts) IsJustCleared = false;
            }
            else
            {
                _dispatcher.TryEnqueue(() =>
                {
                    if (_justClearedCts == cts) IsJustCleared = false;
                });
            }
        }, TaskScheduler.Default);
    }

    [RelayCommand]
    private void RemoveSession()
    {
        _requestRemove?.Invoke(SessionId);
    }

    /// <summary>
    /// Load available branches for the binding dropdown.
    /// </summary>
    public async Task<IReadOnlyList<string>> LoadBranchesAsync(CancellationToken ct)
    {
        if (_gitService is null) return Array.Empty<string>();
        // A bound worktree takes precedence over the working directory as the repository to query.
        var repoPath = WorktreePath ?? WorkingDirectoryFull;
        var branches = await _gitService.ListBranchesAsync(repoPath, ct);
        // Remote branches are dropped; only the names of local branches are returned.
        return branches.Where(b => b.Kind == BranchKind.Local).Select(b => b.Name).ToArray();
    }

    /// <summary>
    /// Load available worktrees for the binding dropdown.
    /// </summary>
    public async Task<IReadOnlyList<WorktreeInfo>> LoadWorktreesAsync(CancellationToken ct)
    {
        if (_gitService is null) return Array.Empty<WorktreeInfo>();
        // The main repository path is resolved first, starting from the worktree when one is
        // bound, and the worktree list is read from that path.
        var mainRepoPath = await _gitService.GetMainRepoPathAsync(WorktreePath ?? WorkingDirectoryFull, ct);
        return await _gitService.ListWorktreesAsync(mainRepoPath, ct);
    }

    /// <summary>
    /// Update from session - must be called on UI thread.
    /// </summary>
    public void UpdateFrom(Session session)
    {
        // Each setter raises a notice only when its value differs. The AccentColor, SkinId and
        // NotifyOnFinish setters also run the write-back hooks, which stop early when the
        // manager's session already holds that value.
        Name = session.Name;
        WorkingDirectoryFull = session.WorkingDirectory;
        // The short form keeps the last two path segments; WorkingDirectoryFull keeps the full
        // path.
        WorkingDirectoryDisplay = GetDisplayPath(session.WorkingDirectory);
        Branch = session.Branch;
        WorktreePath = session.WorktreePath;
        Status = session.Status;
        BackgroundTaskCount = session.BackgroundTaskCount;
        PermissionMode = session.PermissionMode;
        Model = session.Model;
        Effort = session.Effort;
        TerminalFontFamily = session.TerminalFontFamily;
        TerminalFontSize = session.TerminalFontSize;
        TerminalLineHeight = session.TerminalLineHeight;
        AccentColor = session.AccentColor;
        SkinId = session.SkinId;
        NotifyOnFinish = session.NotifyOnFinish;
        IsUnseen = session.IsUnseen;
        BranchReconciling = session.BranchReconciling;
        BranchLookupFailed = session.BranchLookupFailed;
        RebindInFlight = session.RebindInFlight;
    }

    [RelayCommand(CanExecute = nameof(IsRefreshBranchEnabled))]
    private async Task RefreshBranchAsync()
    {
        // Without a manager, the command completes at once and does nothing.
        if (_sessionManager == null) return;
        try
        {
            await _sessionManager.RefreshBranchAsync(SessionId).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private void OnSessionPermissionModeChanged(object? sender, SessionPermissionModeChangedEventArgs e)
    {
        // Events for other sessions are ignored. When there is no dispatcher, or the call is
        // already on its thread, the value is applied inline; otherwise a closure that captures
        // the event args is queued.
        if (e.Session.Id != SessionId) return;

        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            PermissionMode = e.NewMode;
            return;
        }

        _dispatcher.TryEnqueue(() => PermissionMode = e.NewMode);
    }

    private void OnSessionModelChanged(object? sender, SessionModelChangedEventArgs e)
    {
        if (e.Session.Id != SessionId) return;
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            Model = e.NewModel;
            return;
        }
        _dispatcher.TryEnqueue(() => Model = e.NewModel);
    }

    private void OnSessionEffortChanged(object? sender, SessionEffortChangedEventArgs e)
    {
        if (e.Session.Id != SessionId) return;
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            Effort = e.NewEffort;
            return;
        }
        _dispatcher.TryEnqueue(() => Effort = e.NewEffort);
    }

    private void OnSessionUnseenChanged(object? sender, SessionUnseenChangedEventArgs e)
    {
        if (e.Session.Id != SessionId) return;
        // Same filter-then-dispatch pattern as the other handlers, written compactly.
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { IsUnseen = e.IsUnseen; return; }
        _dispatcher.TryEnqueue(() => IsUnseen = e.IsUnseen);
    }

    private void OnSessionBranchChanged(object? sender, SessionBranchChangedEventArgs e)
    {
        if (e.Session.Id != SessionId) return;
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            Branch = e.NewBranch;
            return;
        }
        _dispatcher.TryEnqueue(() => Branch = e.NewBranch);
    }

    private void OnSessionBranchLookupFailed(object? sender, SessionBranchLookupFailedEventArgs e)
    {
        // The local function lets the inline and queued paths apply the same two writes. A failed
        // lookup also ends reconciling, so this event never leaves both indicators shown.
        void Apply()
        {
            BranchLookupFailed = true;
            BranchReconciling = false;
        }
        if (e.Session.Id != SessionId) return;
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { Apply(); return; }
        _dispatcher.TryEnqueue(Apply);
    }

    private void OnSessionBranchStateChanged(object? sender, SessionBranchStateChangedEventArgs e)
    {
        if (e.Session.Id != SessionId) return;
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            // Both flags are taken from one event, so the reconciling and failed states change
            // together.
            BranchReconciling = e.Reconciling;
            BranchLookupFailed = e.LookupFailed;
        }
        else
        {
            _dispatcher.TryEnqueue(() =>
            {
                BranchReconciling = e.Reconciling;
                BranchLookupFailed = e.LookupFailed;
            });
        }
    }

    private QuotaMeterViewModel? BuildContextMeter()
    {
        // The meter exists only when all three values are present.
        if (ContextPercent is null || ContextTokensUsed is null || ContextTokensTotal is null)
            return null;

        var tokensSettings = _contextMeterSettings;
        // A user limit overrides the reported total. For example, 50000 used of 200000 gives
        // Percent 0.25 and "Limit: 200k tokens"; a custom limit of 100000 gives 0.5 and the
        // "(custom)" subtitle. Integer division truncates, so 150500 is shown as 150k.
        var limit = tokensSettings.UserLimitTokens ?? (ContextTokensTotal ?? 0);
        // A limit of zero or below yields no meter, which also keeps the divisions below from
        // dividing by zero.
        if (limit <= 0) return null;

        return new QuotaMeterViewModel
        {
            Percent = (double)ContextTokensUsed.Value / limit,
            TrailingText = FormatTokensGerman(ContextTokensUsed.Value),
            Subtitle = tokensSettings.UserLimitTokens != null
                ? $"Limit: {limit / 1000}k tokens (custom)"
                : $"Limit: {limit / 1000}k tokens",
            IsStale = _contextIsStale,
            WarningPercent = (double)tokensSettings.WarningTokens / limit,
            CriticalPercent = (double)tokensSettings.CriticalTokens / limit,
        };
    }

    /// <summary>
    /// German formatting gives a comma decimal with one digit: 12345 becomes 12.345 and prints as
    /// "12,3k Token".
    /// </summary>
    private static string FormatTokensGerman(long tokens)
    {
        var k = tokens / 1000.0;
        return string.Format(System.Globalization.CultureInfo.GetCultureInfo("de-DE"), "{0:0.0}k Token", k);
    }

    private static string? GetDisplayPath(string? path)
    {
        // Trailing separators are ignored and both slash kinds count. "C:\src\repo\" gives
        // "src\repo", while "C:\repo" and "repo" come back whole because no second separator is
        // found.
        if (string.IsNullOrEmpty(path)) return path;
        // Extract last 2 path segments
        var trimmed = path.TrimEnd('\\', '/');
        var lastSep = trimmed.LastIndexOfAny(['\\', '/']);
        if (lastSep < 0) return trimmed;
        var prevSep = trimmed.LastIndexOfAny(['\\', '/'], lastSep - 1);
        if (prevSep >= 0) return trimmed[(prevSep + 1)..];
        return trimmed;
    }

    /// <summary>Returns the last 2 path segments of a path (used for worktree display).</summary>
    private static string ComputeLastTwoSegments(string path)
    {
        // Same steps as GetDisplayPath, but without its null-or-empty early return.
        var trimmed = path.TrimEnd('\\', '/');
        var lastSep = trimmed.LastIndexOfAny(['\\', '/']);
        if (lastSep < 0) return trimmed;
        var prevSep = trimmed.LastIndexOfAny(['\\', '/'], lastSep - 1);
        if (prevSep >= 0) return trimmed[(prevSep + 1)..];
        return trimmed;
    }

    private static string ComputeLastSegment(string path)
    {
        // "C:\a\b\" gives "b"; a path with no separator comes back trimmed but otherwise whole.
        var trimmed = path.TrimEnd('\\', '/');
        var lastSep = trimmed.LastIndexOfAny(['\\', '/']);
        return lastSep >= 0 ? trimmed[(lastSep + 1)..] : trimmed;
    }

    /// <summary>
    /// Comparisons ignore case and trailing separators. Root "C:\wt\feat" with path
    /// "C:\wt\feat\src" gives "src"; an identical path gives an empty string, which collapses the
    /// sidebar line.
    /// </summary>
    private static string ComputeRelativePath(string root, string path)
    {
        var a = root.TrimEnd('\\', '/');
        var b = path.TrimEnd('\\', '/');
        if (string.Equals(b, a, StringComparison.OrdinalIgnoreCase)) return string.Empty;
        var rootBackslash = a + "\\";
        var rootSlash = a + "/";
        if (b.StartsWith(rootBackslash, StringComparison.OrdinalIgnoreCase))
            return b.Substring(rootBackslash.Length);
        if (b.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase))
            return b.Substring(rootSlash.Length);
        // When the path is not under the root, the untrimmed path is passed on and
        // ComputeLastSegment trims it itself.
        return ComputeLastSegment(path);
    }

    partial void OnWorkingDirectoryFullChanged(string value)
    {
        // SidebarDirectoryLine and its visibility read WorkingDirectoryFull but raise no notices
        // themselves, so they are re-raised here.
        OnPropertyChanged(nameof(SidebarDirectoryLine));
        OnPropertyChanged(nameof(SidebarDirectoryVisibility));
    }

    partial void OnBranchChanged(string? value)
    {
        OnPropertyChanged(nameof(BranchVisibility));
        OnPropertyChanged(nameof(SidebarBranchLine));
        OnPropertyChanged(nameof(SidebarBranchVisibility));
    }

    partial void OnWorktreePathChanged(string? value)
    {
        // The worktree path feeds both the worktree labels and the sidebar directory line, so all
        // four dependents are re-raised.
        OnPropertyChanged(nameof(WorktreeDisplay));
        OnPropertyChanged(nameof(WorktreeVisibility));
        OnPropertyChanged(nameof(SidebarDirectoryLine));
        OnPropertyChanged(nameof(SidebarDirectoryVisibility));
    }

    partial void OnAccentColorChanged(string? value)
    {
        if (_sessionManager is null) return;

        // The change is written into the manager's own Session and persisted without awaiting. The
        // equality check keeps a value that already matches, such as one copied in by UpdateFrom,
        // from persisting again.
        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == SessionId);
        if (session is null || session.AccentColor == value) return;

        session.AccentColor = value;
        _ = _sessionManager.PersistAsync();
    }

    partial void OnSkinIdChanged(string? value)
    {
        if (_sessionManager is null) return;
        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == SessionId);
        // Same write-back as for the accent color, keyed by SessionId.
        if (session is null || session.SkinId == value) return;
        session.SkinId = value;
        _ = _sessionManager.PersistAsync();
    }

    partial void OnNotifyOnFinishChanged(bool value)
    {
        if (_sessionManager is null) return;
        var session = _sessionManager.Sessions.FirstOrDefault(s => s.Id == SessionId);
        if (session is null) return;
        // If the manager's session already has this value, nothing is written or persisted.
        if (session.NotifyOnFinish == value) return;
        session.NotifyOnFinish = value;
        _ = _sessionManager.PersistAsync();
    }
}
