/*
 * Runs the New Session dialog. The user picks a working directory by typing it, browsing for it or
 * choosing a recent one, and the coordinator then probes that directory with git. The probe result
 * fills the branch and worktree lists and picks a default placement. Choosing a branch then sets
 * the worktree path, the conflict banner and the summary text. A separate model probe service
 * fills the model and effort options, and a seed passed to the constructor is applied once models
 * arrive. The create commands build a NewSessionResult for the chosen placement and complete
 * ResultTask, while Cancel completes it with null. Reset must run before each reuse.
 */
using System.Collections.ObjectModel;
using GardaBex.Core.ModelPicker;
using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Threading.Tasks;
using ModelProbeServiceResult = GardaBex.Core.ModelPicker.ModelPickerProbeResult;

namespace GardaBex.UI.Board;

/// <summary>
/// View-model driving the New Session overlay. Owns observable state plus the
/// commands the XAML binds to.
///
/// Local-only affordances (recents, OS folder picker) do NOT go through
/// <see cref="NewSessionSurfaceCoordinator"/>; the coordinator stays focused
/// on git probe / fetch / aggregate result.
/// </summary>
public sealed partial class NewSessionViewModel : ObservableObject
{
    /// <summary>
    /// Many getters and handlers read _coordinator.LastProbe, so branch, worktree and
    /// current-branch decisions always reflect whichever probe the coordinator ran most recently.
    /// </summary>
    private readonly NewSessionSurfaceCoordinator _coordinator;
    /// <summary>
    /// Optional; when null, loading, recording and removing recents all return without doing
    /// anything.
    /// </summary>
    private readonly IRecentDirectoriesStore? _recentsStore;
    private readonly ILogger _logger;
    /// <summary>
    /// Receives the current directory, or null when none is set, and returns the chosen folder; a
    /// null or empty return is treated as a cancelled browse.
    /// </summary>
    private readonly Func<string?, Task<string?>> _browseFolderAsync;
    /// <summary>
    /// Awaited only after a browse selection, after recents are recorded and before the probe
    /// starts.
    /// </summary>
    private readonly Func<string, Task>? _onPickedDirectory;
    /// <summary>
    /// When null, every UI update runs inline on the calling thread instead of being marshalled.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    private readonly IModelPickerProbeService? _modelPickerProbe;
    /// <summary>
    /// The seed is held until the first successful model probe result, then cleared whether or not
    /// it matched, so it is applied at most once.
    /// </summary>
    private string? _pendingSeedModelAlias;
    private string? _pendingSeedEffortLevel;

    public NewSessionViewModel(
        NewSessionSurfaceCoordinator coordinator,
        IRecentDirectoriesStore? recentsStore,
        ILogger logger,
        Func<string?, Task<string?>> browseFolderAsync,
        Func<string, Task>? onPickedDirectory = null,
        bool initialSkipPermissions = false,
        Func<NewSessionResult, CancellationToken, Task<GardaBex.Git.GitResult>>? addWorktreeAsync = null,
        Action<string, string>? showToastError = null,
        IDispatcher? dispatcher = null,
        Func<IEnumerable<string>>? activeSessionNamesProvider = null,
        IModelPickerProbeService? modelPickerProbe = null,
        string? initialModelAlias = null,
        string? initialEffortLevel = null,
        Func<string, string, Task<bool>>? warnConfirmAsync = null)
    {
        // Only the coordinator, logger and browse callback are required; every other dependency
        // may be null, which turns off the matching feature.
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(browseFolderAsync);

        _coordinator = coordinator;
        _recentsStore = recentsStore;
        _logger = logger;
        _browseFolderAsync = browseFolderAsync;
        _onPickedDirectory = onPickedDirectory;
        // Assigns the backing field directly, so no change notification is raised during
        // construction.
        _skipPermissions = initialSkipPermissions;
        _addWorktreeAsync = addWorktreeAsync;
        _showToastError = showToastError;
        _dispatcher = dispatcher;
        _activeSessionNamesProvider = activeSessionNamesProvider;
        _modelPickerProbe = modelPickerProbe;
        _warnConfirmAsync = warnConfirmAsync;

        _pendingSeedModelAlias = initialModelAlias;
        _pendingSeedEffortLevel = initialEffortLevel;

        // A probe that finished before this view-model existed is applied straight away from
        // CurrentResult, and the subscription then picks up any later results.
        if (_modelPickerProbe is not null)
        {
            var current = _modelPickerProbe.CurrentResult;
            if (current is not null)
                ApplyProbeResult(current);
            _modelPickerProbe.ResultChanged += OnModelPickerProbeResultChanged;
        }
    }

    /// <summary>
    /// The probe service may raise ResultChanged from any thread, so the update is marshalled
    /// through OnUi; with no dispatcher it runs inline.
    /// </summary>
    private void OnModelPickerProbeResultChanged(ModelProbeServiceResult result)
    {
        OnUi(() => ApplyProbeResult(result));
    }

    /// <summary>
    /// On success the model list is rebuilt while any existing selection is kept, and the
    /// recommended alias is used only when nothing is selected yet. The pending seed is then
    /// applied. On failure the options and selections are cleared, but the seed is left pending for
    /// a later success.
    /// </summary>
    private void ApplyProbeResult(ModelProbeServiceResult result)
    {
        if (result.Succeeded)
        {
            ModelOptions.Clear();
            foreach (var model in result.Models)
                ModelOptions.Add(model);
            IsModelProbeReady = true;
            IsModelProbeFailed = false;
            ModelProbeFailureReason = null;

            // The recommendation is used only when nothing is selected, so a later probe result
            // never overrides a model the user already chose.
            if (SelectedModelAlias is null && result.RecommendedModelAlias is not null)
                SelectedModelAlias = result.RecommendedModelAlias;
            // Called explicitly because the generated change hook does not fire when
            // SelectedModelAlias keeps its old value, even though ModelOptions has just been
            // replaced.
            RefreshEffortOptionsForSelectedModel();

            // Apply pending seed after models are loaded
            if (_pendingSeedModelAlias is not null)
            {
                // Matching ignores case. Setting SelectedModelAlias fires
                // OnSelectedModelAliasChanged, which refills EffortOptions for the seeded model
                // before the effort check below. Example: with seed "b"/"high" and models [a, b],
                // the recommended "a" is replaced by "b", and "high" is kept only if b lists it.
                if (ModelOptions.Any(m => string.Equals(m.Alias, _pendingSeedModelAlias, StringComparison.OrdinalIgnoreCase)))
                {
                    SelectedModelAlias = _pendingSeedModelAlias;
                    // The effort seed is used only when the model seed matched and only if the
                    // level is one the seeded model offers; otherwise the default chosen by the
                    // refresh stays.
                    if (_pendingSeedEffortLevel is not null && EffortOptions.Contains(_pendingSeedEffortLevel, StringComparer.OrdinalIgnoreCase))
                    {
                        SelectedEffortLevel = _pendingSeedEffortLevel;
                    }
                }
                // If seed doesn't match, silently keep current selection (fall back to probe result)
                _pendingSeedModelAlias = null;
                // Clearing both fields here means a later successful probe result cannot re-apply
                // a seed the user may since have changed.
                _pendingSeedEffortLevel = null;
            }
        }
        else
        {
            // The pending seed is deliberately left untouched on failure, so a later successful
            // result can still apply it.
            ModelOptions.Clear();
            EffortOptions.Clear();
            IsModelProbeReady = false;
            IsModelProbeFailed = true;
            ModelProbeFailureReason = result.FailureReason;
            SelectedModelAlias = null;
            SelectedEffortLevel = null;
        }

        // IsModelPickerEnabled depends on ModelOptions.Count, which raises no property
        // notification of its own, so it is raised by hand after the collection edits.
        OnPropertyChanged(nameof(IsModelPickerEnabled));
        OnPropertyChanged(nameof(IsEffortPickerEnabled));
    }

    /// <summary>
    /// Rebuilds EffortOptions from the selected model. A current level is kept if the model lists
    /// it (ignoring case); otherwise the model's DefaultEffort is used, then its first level, then
    /// null. Example: levels [low, medium, high] with no default turn a current "HIGH" into "HIGH"
    /// (kept) and a current "max" into "low".
    /// </summary>
    private void RefreshEffortOptionsForSelectedModel()
    {
        EffortOptions.Clear();
        if (string.IsNullOrEmpty(SelectedModelAlias))
        {
            SelectedEffortLevel = null;
            return;
        }
        // The alias lookup ignores case; an alias missing from ModelOptions, such as one selected
        // before any probe succeeded, clears the effort level.
        var model = ModelOptions.FirstOrDefault(m =>
            string.Equals(m.Alias, SelectedModelAlias, StringComparison.OrdinalIgnoreCase));
        if (model is null || !model.SupportsEffort)
        {
            SelectedEffortLevel = null;
            return;
        }
        foreach (var level in model.EffortLevels)
            EffortOptions.Add(level);
        if (SelectedEffortLevel is null || !model.EffortLevels.Contains(SelectedEffortLevel, StringComparer.OrdinalIgnoreCase))
        {
            SelectedEffortLevel = model.DefaultEffort ?? (model.EffortLevels.Count > 0 ? model.EffortLevels[0] : null);
        }
    }

    /// <summary>
    /// Replaced on every Reset, so ResultTask must be read after Reset to observe the current
    /// dialog. Completion always uses TrySetResult, so whichever of create or cancel finishes first
    /// wins and later attempts are ignored.
    /// </summary>
    private TaskCompletionSource<NewSessionResult?> _completion = new();
    public Task<NewSessionResult?> ResultTask => _completion.Task;

    /// <summary>Projected <see cref="BranchInfo"/> rows mirroring the visible filtered branches.</summary>
    internal IEnumerable<BranchInfo> FilteredBranchInfos =>
        FilteredBranches.Select(r => r.Branch);

    public ObservableCollection<RecentDirectoryRow> Recents { get; } = new();
    public ObservableCollection<NewSessionBranchRow> FilteredBranches { get; } = new();
    /// <summary>
    /// Holds only non-main worktrees (ApplyProbe filters out IsMain), so the main checkout never
    /// appears in the existing-worktree dropdown.
    /// </summary>
    public ObservableCollection<WorktreeRow> ExistingWorktrees { get; } = new();

    /// <summary>Populated model options from the startup probe.</summary>
    public ObservableCollection<ProbedModel> ModelOptions { get; } = new();

    /// <summary>Effort levels for the currently selected model.</summary>
    public ObservableCollection<string> EffortOptions { get; } = new();

    /// <summary>
    /// Optional; when it is blank at create time, DerivedName supplies the session name.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _workingDirectory = string.Empty;
    [ObservableProperty] private string _branchQuery = string.Empty;
    /// <summary>
    /// Every change runs OnSelectedBranchChanged, which decides conflicts, placement fallback and
    /// the worktree path.
    /// </summary>
    [ObservableProperty] private BranchInfo? _selectedBranch;
    [ObservableProperty] private string _worktreePath = string.Empty;
    /// <summary>
    /// Also controls whether edits to WorktreePath are validated: read-only paths point at existing
    /// worktrees and would otherwise always fail the "already exists" check.
    /// </summary>
    [ObservableProperty] private bool _isWorktreePathReadOnly;
    [ObservableProperty] private string _softConflictMessage = string.Empty;
    /// <summary>
    /// Set when the chosen branch is checked out in a different worktree. It disables the CreateNew
    /// and WorkHere radios and stops the worktree-add callback from running.
    /// </summary>
    [ObservableProperty] private bool _hasSoftConflict;
    [ObservableProperty] private bool _skipPermissions;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEffortPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(EffortDisabledReason))]
    private string? _selectedModelAlias;
    /// <summary>
    /// Normally set by RefreshEffortOptionsForSelectedModel whenever the model changes, so it stays
    /// one of the selected model's levels or null.
    /// </summary>
    [ObservableProperty] private string? _selectedEffortLevel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModelPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(IsEffortPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(ModelDisabledReason))]
    [NotifyPropertyChangedFor(nameof(EffortDisabledReason))]
    private bool _isModelProbeReady;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisabledReason))]
    [NotifyPropertyChangedFor(nameof(EffortDisabledReason))]
    private bool _isModelProbeFailed;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelDisabledReason))]
    [NotifyPropertyChangedFor(nameof(EffortDisabledReason))]
    private string? _modelProbeFailureReason;
    /// <summary>
    /// In Quick Open mode the branch and placement UI is hidden and create produces a
    /// directory-only result with a generated name.
    /// </summary>
    [ObservableProperty] private bool _isQuickOpen;
    [ObservableProperty] private bool _isProbing;
    [ObservableProperty] private bool _isFetchInFlight;
    [ObservableProperty] private bool _isFetchStale;
    [ObservableProperty] private string _fetchStaleTooltip = string.Empty;

    // Placement decision state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCreateNewControls))]
    [NotifyPropertyChangedFor(nameof(ShowUseExistingControls))]
    [NotifyPropertyChangedFor(nameof(ShowWorkHereControls))]
    [NotifyPropertyChangedFor(nameof(IsUseExistingRadioEnabled))]
    [NotifyPropertyChangedFor(nameof(IsExistingWorktreeDropdownEnabled))]
    [NotifyPropertyChangedFor(nameof(WorktreeContextNote))]
    [NotifyPropertyChangedFor(nameof(PlacementSummary))]
    private Placement _selectedPlacement = Placement.CreateNew;

    /// <summary>
    /// For OpenExistingSameBranch this can stay null when the branch lives in the main checkout,
    /// because that row is not in ExistingWorktrees; PlacementSummary then falls back to
    /// WorktreePath.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlacementSummary))]
    private WorktreeRow? _selectedExistingWorktree;

    /// <summary>
    /// True only while the worktree-add callback runs during a CreateNew submit; it makes CanCreate
    /// false so the button cannot resubmit meanwhile.
    /// </summary>
    [ObservableProperty] private bool _isCreating;

    // Error banner on concurrent-create
    [ObservableProperty] private string _createErrorTitle = string.Empty;
    /// <summary>
    /// A non-empty message shows the create error banner; it is cleared at the start of each
    /// worktree-add attempt and by Reset.
    /// </summary>
    [ObservableProperty] private string _createErrorMessage = string.Empty;
    public bool HasCreateError => !string.IsNullOrEmpty(CreateErrorMessage);
    /// <summary>
    /// Used only on the CreateNew path; a non-zero ExitCode in the returned GitResult keeps the
    /// dialog open with an error instead of completing.
    /// </summary>
    private readonly Func<NewSessionResult, CancellationToken, Task<GardaBex.Git.GitResult>>? _addWorktreeAsync;
    private readonly Action<string, string>? _showToastError;
    private readonly Func<IEnumerable<string>>? _activeSessionNamesProvider;
    /// <summary>
    /// Takes a title and a body and returns true to continue; when null, every warning is treated
    /// as confirmed.
    /// </summary>
    private readonly Func<string, string, Task<bool>>? _warnConfirmAsync;

    /// <summary>
    /// Computed, so it is raised manually wherever IsProbing or the disabled reason changes.
    /// </summary>
    public bool IsBranchPickerEnabled =>
        string.IsNullOrEmpty(BranchPickerDisabledReason) && !IsProbing;

    public bool IsModelPickerEnabled => IsModelProbeReady && ModelOptions.Count > 0;
    /// <summary>
    /// Enabled only after a successful model probe, for a selected alias that is present in
    /// ModelOptions, supports effort and has at least one level listed.
    /// </summary>
    public bool IsEffortPickerEnabled
    {
        get
        {
            if (!IsModelProbeReady) return false;
            if (SelectedModelAlias is null) return false;
            var model = ModelOptions.FirstOrDefault(m =>
                string.Equals(m.Alias, SelectedModelAlias, StringComparison.OrdinalIgnoreCase));
            return model is not null && model.SupportsEffort && EffortOptions.Count > 0;
        }
    }
    /// <summary>
    /// A failure takes precedence over the still-probing text; an empty string means the picker
    /// needs no disabled explanation.
    /// </summary>
    public string ModelDisabledReason
    {
        get
        {
            if (IsModelProbeFailed)
                return ModelProbeFailureReason ?? "Model probe failed — Claude Code CLI not reachable";
            if (!IsModelProbeReady)
                return "probing Claude Code…";
            return string.Empty;
        }
    }
    /// <summary>
    /// Adds one case to the model reasons: a ready probe whose selected model does not support
    /// effort gets a message naming that model's DisplayName.
    /// </summary>
    public string EffortDisabledReason
    {
        get
        {
            if (IsModelProbeFailed)
                return ModelProbeFailureReason ?? "Model probe failed — Claude Code CLI not reachable";
            if (!IsModelProbeReady)
                return "probing Claude Code…";
            if (SelectedModelAlias is not null)
            {
                var model = ModelOptions.FirstOrDefault(m =>
                    string.Equals(m.Alias, SelectedModelAlias, StringComparison.OrdinalIgnoreCase));
                if (model is not null && !model.SupportsEffort)
                    return "Effort not supported for " + model.DisplayName;
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// Manual and automatic fetches both require the branch picker to be usable and no fetch
    /// already running.
    /// </summary>
    public bool CanFetch => IsBranchPickerEnabled && !IsFetchInFlight;
    /// <summary>
    /// The three Show*Controls flags are mutually exclusive because SelectedPlacement holds a
    /// single value, and all of them are hidden until a branch is chosen or while in Quick Open.
    /// </summary>
    public bool ShowCreateNewControls =>
        SelectedBranch is not null && !IsQuickOpen && SelectedPlacement == Placement.CreateNew;

    public bool ShowUseExistingControls =>
        SelectedBranch is not null && !IsQuickOpen &&
        SelectedPlacement is Placement.OpenExistingSameBranch or Placement.SwitchBranchInExisting;

    public bool ShowWorkHereControls =>
        SelectedBranch is not null && !IsQuickOpen && SelectedPlacement == Placement.WorkHere;

    /// <summary>
    /// Counts only non-main worktrees, so a repository whose only worktree is its main checkout
    /// disables the use-existing radio.
    /// </summary>
    public bool IsUseExistingRadioEnabled => ExistingWorktrees.Count > 0;
    public bool IsCreateNewRadioEnabled => !HasSoftConflict;
    public bool IsWorkHereRadioEnabled => !HasSoftConflict;
    public bool IsExistingWorktreeDropdownEnabled => SelectedPlacement == Placement.SwitchBranchInExisting;

    /// <summary>
    /// Builds one sentence, or a few sentences joined by spaces, describing what create will do,
    /// using the branch name returned by StripRemotePrefix. Example for a switch: "Will switch
    /// C:\wt\a from main to feat. 3 uncommitted changes will be carried over. Session 's1' is open
    /// here." It is empty in Quick Open or when no branch is selected.
    /// </summary>
    public string PlacementSummary
    {
        get
        {
            if (IsQuickOpen || SelectedBranch is null) return string.Empty;
            var branchName = NewSessionSurfaceCoordinator.StripRemotePrefix(SelectedBranch);
            switch (SelectedPlacement)
            {
                case Placement.CreateNew:
                    return string.IsNullOrEmpty(WorktreePath)
                        ? $"Will create a new worktree for {branchName}."
                        : $"Will create a new worktree at {WorktreePath} for {branchName}.";
                case Placement.OpenExistingSameBranch:
                {
                    // Falls back to WorktreePath when no dropdown row matches, which happens when
                    // the existing worktree is the main checkout.
                    var existingPath = SelectedExistingWorktree?.Path ?? WorktreePath;
                    return $"Will open {branchName} in existing worktree at {existingPath}.";
                }
                case Placement.SwitchBranchInExisting:
                {
                    // Stays empty until a target worktree is chosen, because there is no source
                    // branch to describe yet.
                    if (SelectedExistingWorktree is null) return string.Empty;
                    var parts = new List<string>(3)
                    {
                        $"Will switch {SelectedExistingWorktree.Path} from {SelectedExistingWorktree.CurrentBranch} to {branchName}.",
                    };
                    if (SelectedExistingWorktree.IsDirty)
                        parts.Add($"{SelectedExistingWorktree.ChangedFileCount} uncommitted changes will be carried over.");
                    var hosting = SelectedExistingWorktree.HostingSessionName;
                    if (hosting is not null) parts.Add($"Session '{hosting}' is open here.");
                    return string.Join(' ', parts);
                }
                case Placement.WorkHere:
                {
                    // Compares the branch name ordinally, so branch names differing only in case
                    // are treated as a switch.
                    var current = _coordinator.LastProbe.CurrentBranch;
                    if (current is not null && string.Equals(branchName, current, StringComparison.Ordinal))
                        return $"Will open {branchName} in {WorkingDirectory} (already checked out — no switch).";
                    var parts = new List<string>(3)
                    {
                        $"Will switch {WorkingDirectory} from {current ?? "(unknown)"} to {branchName}.",
                    };
                    // The dirty-file and hosting details come from the most specific worktree row
                    // that contains the picked directory.
                    var pickedRow = GetPickedDirectoryWorktreeRow();
                    if (pickedRow is not null && pickedRow.IsDirty)
                        parts.Add($"{pickedRow.ChangedFileCount} uncommitted changes will be carried over.");
                    var hosting = pickedRow?.HostingSessionName;
                    if (hosting is not null) parts.Add($"Session '{hosting}' is open here.");
                    return string.Join(' ', parts);
                }
                default: return string.Empty;
            }
        }
    }

    public bool ShowBranchSection => !IsQuickOpen;

    /// <summary>
    /// Shown only for WorkHere inside a git repository. It decides between main checkout and linked
    /// worktree by comparing normalized full paths without regard to case; when MainRepoPath is
    /// unknown the note always says linked worktree.
    /// </summary>
    public string WorktreeContextNote
    {
        get
        {
            if (IsQuickOpen) return string.Empty;
            if (SelectedPlacement != Placement.WorkHere) return string.Empty;
            if (!string.IsNullOrEmpty(BranchPickerDisabledReason)) return string.Empty;
            var pickedRow = GetPickedDirectoryWorktreeRow();
            if (pickedRow is null) return string.Empty;
            var mainRepo = NormalizeFullPath(_coordinator.LastProbe.MainRepoPath ?? string.Empty);
            return mainRepo.Length > 0 && string.Equals(NormalizeFullPath(pickedRow.Path), mainRepo, StringComparison.OrdinalIgnoreCase)
                ? "This directory is the repository's main checkout."
                : "This directory is a linked worktree.";
        }
    }

    public bool ShowPlacementOptions => !IsQuickOpen && string.IsNullOrEmpty(BranchPickerDisabledReason);
    public bool ShowFetchStaleBadge => IsFetchStale && !IsQuickOpen;
    public bool ShowSoftConflictBanner => HasSoftConflict && !IsQuickOpen;
    public bool ShowWorktreePathField => SelectedBranch is not null && !IsQuickOpen && SelectedPlacement == Placement.CreateNew;

    /// <summary>
    /// Name may be empty here because DerivedName covers it. Computed, so every hook that touches
    /// its inputs raises CanCreate manually.
    /// </summary>
    public bool CanCreate =>
        !IsCreating
        && !string.IsNullOrWhiteSpace(WorkingDirectory)
        && string.IsNullOrEmpty(NameValidationMessage)
        && string.IsNullOrEmpty(WorkingDirectoryValidationMessage)
        && string.IsNullOrEmpty(WorktreePathValidationMessage);

    /// <summary>
    /// Reset sets it to "Pick a working directory"; ApplyProbe clears it for a git repository and
    /// copies the probe's DisabledReason otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlacementOptions))]
    [NotifyPropertyChangedFor(nameof(WorktreeContextNote))]
    private string _branchPickerDisabledReason = string.Empty;

    /// <summary>
    /// Cleared on every Name edit by OnNameChanged.
    /// </summary>
    [ObservableProperty] private string _nameValidationMessage = string.Empty;
    [ObservableProperty] private string _workingDirectoryValidationMessage = string.Empty;
    [ObservableProperty] private string _worktreePathValidationMessage = string.Empty;

    /// <summary>
    /// Derived session name. In Quick Open mode this is the next free quick-session
    /// name; otherwise the leaf segment of the worktree path (or working directory
    /// when no worktree path is set).
    /// </summary>
    public string DerivedName
    {
        get
        {
            // Re-evaluated on each read, so the Quick Open name follows the set of active session
            // names at that moment.
            if (IsQuickOpen)
            {
                var existing = _activeSessionNamesProvider?.Invoke() ?? Array.Empty<string>();
                return QuicksessionNameAllocator.Next(existing);
            }
            // Example: a WorktreePath of "C:\repos\app-feat\" gives "app-feat"; with no worktree
            // path, the working directory's last segment is used.
            if (!string.IsNullOrWhiteSpace(WorktreePath))
                return LastPathSegment(WorktreePath);
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
                return LastPathSegment(WorkingDirectory);
            return string.Empty;
        }
    }

    /// <summary>
    /// Trailing separators are trimmed before searching, so "C:\repos\app\" gives "app". A path
    /// with no separator is returned whole after trimming, and a path made only of separators gives
    /// an empty string.
    /// </summary>
    private static string LastPathSegment(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var idx = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return idx < 0 ? trimmed : trimmed.Substring(idx + 1);
    }

    /// <summary>
    /// Fire-and-forget: when the call comes off the UI thread the action is queued and the caller
    /// continues without waiting. The return value of TryEnqueue is ignored.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return; }
        _dispatcher.TryEnqueue(action);
    }

    /// <summary>
    /// The awaitable form of OnUi, which lets callers sequence UI updates before their next step.
    /// RunContinuationsAsynchronously keeps the awaiting code from resuming inline inside the
    /// dispatched callback, and exceptions thrown by the action reach the awaiting caller.
    /// </summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcher is null || _dispatcher.HasThreadAccess) { action(); return Task.CompletedTask; }
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.TryEnqueue(() => { try { action(); tcs.SetResult(); } catch (Exception ex) { tcs.SetException(ex); } });
        return tcs.Task;
    }

    /// <summary>Reloads <see cref="Recents"/> from disk. No-op when no recents store is wired.</summary>
    public async Task LoadRecentsAsync(CancellationToken ct = default)
    {
        if (_recentsStore is null) return;
        try
        {
            // ConfigureAwait(false) may leave the continuation on a pool thread, which is why the
            // collection is rebuilt through RunOnUiAsync.
            var loaded = await _recentsStore.LoadAsync(ct).ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                Recents.Clear();
                // Entries keep the order returned by the store.
                foreach (var entry in loaded.EntriesOrEmpty)
                    Recents.Add(new RecentDirectoryRow(entry.Path, entry.LastUsedUtc));
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are logged only; Recents is not rebuilt after a failure.
            _logger.Error(ex, "NewSessionViewModel: failed to load recents");
        }
    }

    /// <summary>Reset all fields ready for a fresh dialog invocation.</summary>
    public void Reset(bool initialSkipPermissions)
    {
        // Values are assigned through the generated setters so the change hooks run. For example,
        // an empty WorkingDirectory sets "Working directory is required", which keeps CanCreate
        // false until a directory is chosen. Model and effort selections are not reset, so they
        // carry over between dialogs.
        Name = string.Empty;
        WorkingDirectory = string.Empty;
        BranchQuery = string.Empty;
        SelectedBranch = null;
        WorktreePath = string.Empty;
        IsWorktreePathReadOnly = false;
        SoftConflictMessage = string.Empty;
        HasSoftConflict = false;
        SkipPermissions = initialSkipPermissions;
        IsQuickOpen = false;
        IsProbing = false;
        IsFetchInFlight = false;
        IsFetchStale = false;
        FetchStaleTooltip = string.Empty;
        BranchPickerDisabledReason = "Pick a working directory";
        NameValidationMessage = string.Empty;
        WorkingDirectoryValidationMessage = string.Empty;
        WorktreePathValidationMessage = string.Empty;
        FilteredBranches.Clear();
        ExistingWorktrees.Clear();
        SelectedExistingWorktree = null;
        SelectedPlacement = Placement.CreateNew;
        CreateErrorTitle = string.Empty;
        CreateErrorMessage = string.Empty;
        // A fresh completion source is needed because the previous one may already be completed,
        // and TrySetResult on it would be ignored.
        _completion = new TaskCompletionSource<NewSessionResult?>();
        // The computed properties below raise no notifications of their own, so they are raised
        // explicitly after the bulk reset.
        OnPropertyChanged(nameof(IsBranchPickerEnabled));
        OnPropertyChanged(nameof(CanFetch));
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(IsUseExistingRadioEnabled));
        OnPropertyChanged(nameof(ShowPlacementOptions));
        OnPropertyChanged(nameof(WorktreeContextNote));
        OnPropertyChanged(nameof(ShowCreateNewControls));
        OnPropertyChanged(nameof(ShowUseExistingControls));
        OnPropertyChanged(nameof(ShowWorkHereControls));
        OnPropertyChanged(nameof(PlacementSummary));
    }


    // ----------------------------------------------------------------- local actions

    /// <summary>Simulate a typed directory change. Awaits the probe to completion.</summary>
    public Task OnWorkingDirectoryTypedAsync(string directory, CancellationToken ct = default)
    {
        // The directory is set synchronously before the probe starts, so validation and
        // DerivedName update immediately.
        WorkingDirectory = directory;
        return RunProbeAsync(directory, DirectorySource.Typed, ct);
    }


    /// <summary>
    /// Typed directories go through the coordinator's OnDirectoryChangedAsync and other sources
    /// through ProbeAsync. The result is applied on the UI thread, then an auto-fetch may follow.
    /// IsProbing stays true until that fetch also finishes, because the finally block runs after
    /// it. Cancellation is swallowed; other exceptions, including fetch failures, are only logged.
    /// </summary>
    private async Task RunProbeAsync(string directory, DirectorySource source, CancellationToken ct)
    {
        OnUi(() => { IsProbing = true; OnPropertyChanged(nameof(IsBranchPickerEnabled)); OnPropertyChanged(nameof(CanFetch)); });
        try
        {
            var result = source switch
            {
                DirectorySource.Typed => await _coordinator.OnDirectoryChangedAsync(directory, ct).ConfigureAwait(false),
                _ => await _coordinator.ProbeAsync(directory, ct).ConfigureAwait(false),
            };
            await RunOnUiAsync(() => ApplyProbe(result)).ConfigureAwait(false);

            // The coordinator decides from the directory and its source whether an automatic fetch
            // follows the probe.
            if (_coordinator.ShouldAutoFetch(directory, source))
                await FetchAsync(isAuto: true, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.Error(ex, "NewSessionViewModel: probe failed for {Dir}", directory); }
        finally { OnUi(() => { IsProbing = false; OnPropertyChanged(nameof(IsBranchPickerEnabled)); OnPropertyChanged(nameof(CanFetch)); }); }
    }

    /// <summary>
    /// A full apply resets branch and worktree state and chooses a default placement. A refresh,
    /// used after a fetch, only rebuilds the visible suggestions when some are showing, and leaves
    /// the selection and placement untouched.
    /// </summary>
    private void ApplyProbe(ProbeResult result, bool isRefresh = false)
    {
        if (isRefresh)
        {
            if (FilteredBranches.Count > 0)
                RebuildFilteredBranches(result.Branches);
            return;
        }

        BranchPickerDisabledReason = result.IsGitRepo ? string.Empty : result.DisabledReason;
        BranchQuery = string.Empty;

        ExistingWorktrees.Clear();
        foreach (var row in result.Worktrees)
            if (!row.IsMain) ExistingWorktrees.Add(row);

        // Order matters here. Clearing the branch first runs OnSelectedBranchChanged's reset path.
        // The placement is then set while no branch is selected, so ApplyPlacementDerivedState
        // skips. Finally the branch is set last, so its hook sees the new placement and the new
        // ExistingWorktrees.
        SelectedBranch = null;
        SelectedExistingWorktree = null;
        WorktreePath = string.Empty;
        IsWorktreePathReadOnly = false;
        HasSoftConflict = false;
        SoftConflictMessage = string.Empty;
        WorktreePathValidationMessage = string.Empty;

        // Only a local branch whose name ordinally equals the probe's CurrentBranch counts; a
        // non-repository, an empty current branch or an unmatched name gives null.
        var currentBranchInfo = result.IsGitRepo && !string.IsNullOrEmpty(result.CurrentBranch)
            ? result.Branches.FirstOrDefault(b => b.Kind == BranchKind.Local && string.Equals(b.Name, result.CurrentBranch, StringComparison.Ordinal))
            : null;

        // Example: a repository on a local current branch opens as WorkHere. Without one, any
        // non-main worktree makes the default SwitchBranchInExisting; otherwise the default is
        // CreateNew.
        SelectedPlacement = currentBranchInfo is not null
            ? Placement.WorkHere
            : ExistingWorktrees.Count > 0
                ? Placement.SwitchBranchInExisting
                : Placement.CreateNew;

        FilteredBranches.Clear();
        // The query is set to the selected branch's exact name, so RebuildFilteredBranches treats
        // it as an exact match and lists every branch instead of filtering.
        BranchQuery = currentBranchInfo?.Name ?? string.Empty;
        SelectedBranch = currentBranchInfo;

        OnPropertyChanged(nameof(IsBranchPickerEnabled));
        OnPropertyChanged(nameof(CanFetch));
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(IsUseExistingRadioEnabled));
        OnPropertyChanged(nameof(ShowPlacementOptions));
        OnPropertyChanged(nameof(WorktreeContextNote));
        OnPropertyChanged(nameof(ShowCreateNewControls));
        OnPropertyChanged(nameof(ShowUseExistingControls));
        OnPropertyChanged(nameof(ShowWorkHereControls));
        OnPropertyChanged(nameof(PlacementSummary));
    }

    /// <summary>Rebuild the visible branch suggestions from the last probe result.</summary>
    internal void RefreshBranchSuggestions()
    {
        RebuildFilteredBranches();
    }

    /// <summary>Clear visible branch suggestions without changing the last probe result.</summary>
    internal void ClearBranchSuggestions()
    {
        FilteredBranches.Clear();
    }

    /// <summary>
    /// Example: the query "fea" keeps "feature/x" and "Feat-2", because matching is a
    /// case-insensitive substring test. An empty query, or one ordinally equal to the selected
    /// branch name, keeps every branch.
    /// </summary>
    private void RebuildFilteredBranches(IEnumerable<BranchInfo>? branches = null)
    {
        var branchSource = branches ?? _coordinator.LastProbe.Branches;

        var query = BranchQuery ?? string.Empty;
        var isExactMatch = SelectedBranch is not null
            && string.Equals(query, SelectedBranch.Name, StringComparison.Ordinal);
        // An empty query, or one that still equals the selected branch name, lists every branch.
        var filtered = (string.IsNullOrWhiteSpace(query) || isExactMatch)
            ? branchSource.ToList()
            : branchSource.Where(b => b.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        FilteredBranches.Clear();
        foreach (var b in filtered)
            FilteredBranches.Add(new NewSessionBranchRow(b));
    }

    /// <summary>
    /// Returns the worktree row with the longest path that equals the picked directory or contains
    /// it on a separator boundary. Example: with rows C:\r and C:\r\wt\a, the picked directory
    /// C:\r\wt\a\src matches C:\r\wt\a, while C:\r2 matches neither. The main checkout's row is
    /// included.
    /// </summary>
    private WorktreeRow? GetPickedDirectoryWorktreeRow()
    {
        var picked = NormalizeFullPath(WorkingDirectory);
        if (string.IsNullOrEmpty(picked)) return null;
        WorktreeRow? bestMatch = null;
        var bestMatchLength = -1;
        foreach (var row in _coordinator.LastProbe.Worktrees)
        {
            var candidate = NormalizeFullPath(row.Path);
            if (candidate.Length == 0) continue;
            var matches = string.Equals(picked, candidate, StringComparison.OrdinalIgnoreCase)
                || picked.StartsWith(candidate + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (matches && candidate.Length > bestMatchLength)
            {
                bestMatch = row;
                bestMatchLength = candidate.Length;
            }
        }
        return bestMatch;
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the process's current directory. If it throws,
    /// forward slashes are swapped for backslashes instead. Trailing separators are trimmed so that
    /// "C:\r\" compares equal to "C:\r".
    /// </summary>
    private static string NormalizeFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return System.IO.Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch { return path.Replace('/', '\\').TrimEnd('\\', '/'); }
    }

    /// <summary>
    /// Order: set the directory, record and reload recents, await the picked-directory callback,
    /// then probe with the Browse source and no cancellation token. A cancelled browse leaves
    /// everything unchanged.
    /// </summary>
    [RelayCommand]
    private async Task BrowseDirectoryAsync()
    {
        var initial = string.IsNullOrWhiteSpace(WorkingDirectory) ? null : WorkingDirectory;
        // After this await the method may continue off the UI thread, which is why
        // WorkingDirectory is assigned through RunOnUiAsync.
        var picked = await _browseFolderAsync(initial).ConfigureAwait(false);
        if (string.IsNullOrEmpty(picked)) return;
        await RunOnUiAsync(() => WorkingDirectory = picked).ConfigureAwait(false);

        if (_recentsStore is not null)
        {
            try
            {
                await _recentsStore.RecordSelectionAsync(picked).ConfigureAwait(false);
                await LoadRecentsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NewSessionViewModel: failed to record recent selection");
            }
        }

        if (_onPickedDirectory is not null)
            await _onPickedDirectory(picked).ConfigureAwait(false);

        await RunProbeAsync(picked, DirectorySource.Browse, CancellationToken.None).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task FetchAsync(CancellationToken ct = default) => await FetchAsync(isAuto: false, ct).ConfigureAwait(false);

    /// <summary>
    /// Does nothing without a directory. A non-zero exit marks the branch list stale, using stderr
    /// as the tooltip, and a success re-probes and refreshes only the visible suggestions.
    /// Exceptions are not caught here: on the automatic path RunProbeAsync logs them, and the
    /// finally block always clears IsFetchInFlight.
    /// </summary>
    private async Task FetchAsync(bool isAuto, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(WorkingDirectory)) return;

        OnUi(() => { IsFetchInFlight = true; OnPropertyChanged(nameof(CanFetch)); });
        try
        {
            var result = await _coordinator.FetchAsync(WorkingDirectory, isAuto: isAuto, ct).ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                // The stale flag tracks the latest fetch only, so a later successful fetch clears
                // the badge.
                IsFetchStale = result.ExitCode != 0;
                FetchStaleTooltip = IsFetchStale ? result.StdErr : string.Empty;
            }).ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                var reprobe = await _coordinator.ProbeAsync(WorkingDirectory, ct).ConfigureAwait(false);
                await RunOnUiAsync(() => ApplyProbe(reprobe, isRefresh: true)).ConfigureAwait(false);
            }
        }
        finally { OnUi(() => { IsFetchInFlight = false; OnPropertyChanged(nameof(CanFetch)); }); }
    }

    // Placement state derivation helpers

    private void ApplyPlacementDerivedState()
    {
        // Without a selected branch there is nothing to derive; OnSelectedBranchChanged's null
        // path has already cleared the fields.
        if (SelectedBranch is null) return;

        var branchName = NewSessionSurfaceCoordinator.StripRemotePrefix(SelectedBranch);

        switch (SelectedPlacement)
        {
            case Placement.CreateNew:
                IsWorktreePathReadOnly = false;
                // The suggestion is based on the main repository path when the probe knows it,
                // otherwise on the picked working directory.
                var currentMainRepoPath = _coordinator.LastProbe.MainRepoPath ?? WorkingDirectory;
                WorktreePath = WorktreePathSuggester.Suggest(currentMainRepoPath, branchName);
                // Validated explicitly because OnWorktreePathChanged does not fire when the
                // suggestion equals the current value.
                ValidateWorktreePath();
                break;

            case Placement.OpenExistingSameBranch:
            case Placement.SwitchBranchInExisting:
                IsWorktreePathReadOnly = true;
                // The first non-main worktree is chosen automatically, so a switch always has a
                // target whenever one exists.
                if (SelectedPlacement == Placement.SwitchBranchInExisting && SelectedExistingWorktree is null && ExistingWorktrees.Count > 0)
                    SelectedExistingWorktree = ExistingWorktrees[0];
                WorktreePath = SelectedExistingWorktree?.Path ?? string.Empty;
                WorktreePathValidationMessage = string.Empty;
                break;

            case Placement.WorkHere:
                IsWorktreePathReadOnly = true;
                // WorkHere points the path at the picked directory itself; validation is cleared
                // because that directory is expected to exist.
                WorktreePath = WorkingDirectory;
                WorktreePathValidationMessage = string.Empty;
                break;
        }
    }

    /// <summary>
    /// A blank path passes validation and is later sent as null. Any existing directory or file at
    /// the path sets "Path already exists", which makes CanCreate false.
    /// </summary>
    private void ValidateWorktreePath()
    {
        if (string.IsNullOrWhiteSpace(WorktreePath))
        {
            WorktreePathValidationMessage = string.Empty;
            return;
        }
        if (System.IO.Directory.Exists(WorktreePath) || System.IO.File.Exists(WorktreePath))
        {
            WorktreePathValidationMessage = "Path already exists";
            return;
        }
        WorktreePathValidationMessage = string.Empty;
    }

    // Property change hooks

    partial void OnNameChanged(string value)
    {
        // Clears any earlier name message on each edit.
        NameValidationMessage = string.Empty;
        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnWorkingDirectoryChanged(string value)
    {
        // A blank directory is the only check made here; the branch-related checks come from the
        // probe.
        WorkingDirectoryValidationMessage = string.IsNullOrWhiteSpace(value) ? "Working directory is required" : string.Empty;
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(DerivedName));
    }

    /// <summary>
    /// A null branch clears the path, conflict and existing-worktree selection. Otherwise, when the
    /// branch is checked out in a worktree other than the one containing the picked directory,
    /// placement is forced to OpenExistingSameBranch with a soft conflict. If not, any earlier
    /// conflict is cleared and the placement's derived state is recomputed.
    /// </summary>
    partial void OnSelectedBranchChanged(BranchInfo? value)
    {
        OnPropertyChanged(nameof(ShowWorktreePathField));
        OnPropertyChanged(nameof(ShowPlacementOptions));
        OnPropertyChanged(nameof(ShowCreateNewControls));
        OnPropertyChanged(nameof(ShowUseExistingControls));
        OnPropertyChanged(nameof(ShowWorkHereControls));
        OnPropertyChanged(nameof(DerivedName));
        OnPropertyChanged(nameof(PlacementSummary));

        if (value is null)
        {
            WorktreePath = string.Empty;
            IsWorktreePathReadOnly = false;
            HasSoftConflict = false;
            SoftConflictMessage = string.Empty;
            WorktreePathValidationMessage = string.Empty;
            SelectedExistingWorktree = null;
            OnPropertyChanged(nameof(CanCreate));
            return;
        }

        var existing = _coordinator.GetExistingWorktreeForBranch(value);
        var branchName = NewSessionSurfaceCoordinator.StripRemotePrefix(value);
        var pickedRow = GetPickedDirectoryWorktreeRow();

        // The branch is already checked out in another worktree: that worktree must be used.
        if (existing is not null
            && (pickedRow is null || !string.Equals(NormalizeFullPath(existing.Path), NormalizeFullPath(pickedRow.Path), StringComparison.OrdinalIgnoreCase)))
        {
            // The row lookup ignores case and can return null when the branch lives in the main
            // checkout, which is not in ExistingWorktrees.
            var matchingRow = ExistingWorktrees.FirstOrDefault(r =>
                string.Equals(r.Path, existing.Path, StringComparison.OrdinalIgnoreCase));
            // Changing the placement runs ApplyPlacementDerivedState through the hook, and setting
            // SelectedExistingWorktree rewrites WorktreePath again. The explicit assignment
            // afterwards makes existing.Path the final value even when no row matched.
            SelectedPlacement = Placement.OpenExistingSameBranch;
            SelectedExistingWorktree = matchingRow;
            WorktreePath = existing.Path;
            IsWorktreePathReadOnly = true;
            HasSoftConflict = true;
            SoftConflictMessage = $"\"{branchName}\" is checked out in the worktree at {existing.Path} — the new session will use it.";
            WorktreePathValidationMessage = string.Empty;
        }
        else
        {
            HasSoftConflict = false;
            SoftConflictMessage = string.Empty;
            // A forced OpenExistingSameBranch left over from an earlier branch falls back to
            // SwitchBranchInExisting. Its hook applies the derived state; otherwise it is applied
            // directly, so it runs exactly once either way.
            if (SelectedPlacement == Placement.OpenExistingSameBranch)
                SelectedPlacement = Placement.SwitchBranchInExisting;
            else
                ApplyPlacementDerivedState();
        }

        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnWorktreePathChanged(string value)
    {
        // Only editable paths are checked, because a read-only path points at an existing worktree
        // and would always fail the existence check.
        if (!IsWorktreePathReadOnly)
            ValidateWorktreePath();
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(DerivedName));
    }

    /// <summary>
    /// The banner and two radio-enabled flags are computed from HasSoftConflict, so they are
    /// refreshed here.
    /// </summary>
    partial void OnHasSoftConflictChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSoftConflictBanner));
        OnPropertyChanged(nameof(IsCreateNewRadioEnabled));
        OnPropertyChanged(nameof(IsWorkHereRadioEnabled));
    }

    partial void OnSelectedModelAliasChanged(string? value)
    {
        // Keeps EffortOptions and SelectedEffortLevel consistent with whichever model is now
        // selected.
        RefreshEffortOptionsForSelectedModel();
    }

    /// <summary>
    /// Quick Open needs no worktree path, so its validation is cleared. An empty directory defaults
    /// to the user profile folder, which keeps CanCreate satisfiable.
    /// </summary>
    partial void OnIsQuickOpenChanged(bool value)
    {
        WorktreePathValidationMessage = string.Empty;
        if (value && string.IsNullOrWhiteSpace(WorkingDirectory))
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(ShowBranchSection));
        OnPropertyChanged(nameof(ShowPlacementOptions));
        OnPropertyChanged(nameof(WorktreeContextNote));
        OnPropertyChanged(nameof(ShowFetchStaleBadge));
        OnPropertyChanged(nameof(ShowSoftConflictBanner));
        OnPropertyChanged(nameof(ShowWorktreePathField));
        OnPropertyChanged(nameof(DerivedName));
    }

    partial void OnIsFetchStaleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFetchStaleBadge));
    }

    /// <summary>
    /// Recomputes the worktree path for the new placement only when a branch is selected.
    /// </summary>
    partial void OnSelectedPlacementChanged(Placement value)
    {
        if (SelectedBranch is not null)
            ApplyPlacementDerivedState();
        OnPropertyChanged(nameof(DerivedName));
        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnSelectedExistingWorktreeChanged(WorktreeRow? value)
    {
        // The dropdown drives the path only for the two existing-worktree placements; in CreateNew
        // and WorkHere the path is left alone.
        if (SelectedPlacement is Placement.OpenExistingSameBranch or Placement.SwitchBranchInExisting)
            WorktreePath = value?.Path ?? string.Empty;
        OnPropertyChanged(nameof(DerivedName));
        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnIsCreatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCreate));
    }

    partial void OnCreateErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasCreateError));
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // The same checks the button binds to are repeated here, so a command invoked directly
        // cannot bypass validation.
        if (!CanCreate) return;
        // A name that is blank or only whitespace falls back to DerivedName; otherwise it is
        // trimmed.
        var effectiveName = string.IsNullOrWhiteSpace(Name) ? DerivedName : Name.Trim();

        // Quick Open: no branch/placement — result carries the trimmed working
        // directory, no worktree path and Placement.CreateNew.
        if (IsQuickOpen)
        {
            // Quick Open ignores any selected branch and placement; only the directory, name,
            // permissions flag and model choices are sent.
            var quickResult = new NewSessionResult(
                Name: effectiveName,
                WorkingDirectory: WorkingDirectory.Trim(),
                WorktreePath: null,
                Placement: Placement.CreateNew,
                Branch: null,
                SkipPermissions: SkipPermissions,
                StartPoint: null,
                MainRepoPath: null,
                Model: SelectedModelAlias,
                Effort: SelectedEffortLevel);

            await RecordWorkingDirectoryToRecentsAsync(WorkingDirectory.Trim()).ConfigureAwait(false);
            _completion.TrySetResult(quickResult);
            return;
        }

        var branchName = SelectedBranch is null ? null : NewSessionSurfaceCoordinator.StripRemotePrefix(SelectedBranch);
        // For a remote branch the full remote name becomes StartPoint, while Branch carries the
        // name after StripRemotePrefix; a local branch sends no start point.
        string? startPoint = SelectedBranch is not null && SelectedBranch.Kind == BranchKind.Remote
            ? SelectedBranch.Name
            : null;

        switch (SelectedPlacement)
        {
            case Placement.SwitchBranchInExisting:
                // SwitchBranchInExisting(branch, target worktree).
                await CreateSwitchBranchInExistingAsync(effectiveName, branchName, startPoint).ConfigureAwait(false);
                break;

            case Placement.OpenExistingSameBranch:
                // OpenExistingSameBranch(branch, that worktree).
                await CreateOpenExistingSameBranchAsync(effectiveName, branchName, startPoint).ConfigureAwait(false);
                break;

            case Placement.WorkHere:
                // WorkHere(branch, picked directory).
                await CreateWorkHereAsync(effectiveName, branchName, startPoint).ConfigureAwait(false);
                break;

            case Placement.CreateNew:
            default:
                // CreateNew(branch, new path).
                await CreateNewWorktreeAsync(effectiveName, branchName, startPoint).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Does nothing without a target worktree. It asks about uncommitted changes first, then about
    /// a session hosted there; declining either prompt returns without completing, so the dialog
    /// stays open.
    /// </summary>
    private async Task CreateSwitchBranchInExistingAsync(string effectiveName, string? branchName, string? startPoint)
    {
        if (SelectedExistingWorktree is null) return;

        var target = SelectedExistingWorktree;

        // Dirty/live warnings BEFORE submit.
        if (target.IsDirty)
        {
            if (!await WarnDirtyConfirmAsync(target))
                return;
        }
        if (target.HostingSessionName is not null)
        {
            if (!await WarnLiveSessionConfirmAsync(target))
                return;
        }

        // WorktreePath is the target worktree, and MainRepoPath comes from the latest probe.
        var result = new NewSessionResult(
            Name: effectiveName,
            WorkingDirectory: WorkingDirectory.Trim(),
            WorktreePath: target.Path,
            Placement: Placement.SwitchBranchInExisting,
            Branch: branchName,
            SkipPermissions: SkipPermissions,
            StartPoint: startPoint,
            MainRepoPath: _coordinator.LastProbe.MainRepoPath,
            Model: SelectedModelAlias,
            Effort: SelectedEffortLevel);

        await RecordWorkingDirectoryToRecentsAsync(WorkingDirectory.Trim()).ConfigureAwait(false);
        _completion.TrySetResult(result);
    }

    /// <summary>
    /// Relies on WorktreePath, which OnSelectedBranchChanged set to the worktree that already holds
    /// the branch; an empty path is sent as null. No warnings are shown because no branch switch
    /// happens.
    /// </summary>
    private async Task CreateOpenExistingSameBranchAsync(string effectiveName, string? branchName, string? startPoint)
    {
        var worktreePath = string.IsNullOrEmpty(WorktreePath) ? null : WorktreePath;

        var result = new NewSessionResult(
            Name: effectiveName,
            WorkingDirectory: WorkingDirectory.Trim(),
            WorktreePath: worktreePath,
            Placement: Placement.OpenExistingSameBranch,
            Branch: branchName,
            SkipPermissions: SkipPermissions,
            StartPoint: startPoint,
            MainRepoPath: _coordinator.LastProbe.MainRepoPath,
            Model: SelectedModelAlias,
            Effort: SelectedEffortLevel);

        await RecordWorkingDirectoryToRecentsAsync(WorkingDirectory.Trim()).ConfigureAwait(false);
        _completion.TrySetResult(result);
    }

    /// <summary>
    /// Warnings are shown only when the chosen branch differs ordinally from the probe's current
    /// branch, because otherwise nothing is switched.
    /// </summary>
    private async Task CreateWorkHereAsync(string effectiveName, string? branchName, string? startPoint)
    {
        var pickedDirectory = WorkingDirectory.Trim();
        var currentBranch = _coordinator.LastProbe.CurrentBranch;

        // Warn before swapping the branch in the picked directory.
        if (branchName is not null && !string.Equals(branchName, currentBranch, StringComparison.Ordinal))
        {
            var pickedRow = GetPickedDirectoryWorktreeRow();
            if (pickedRow is not null && pickedRow.IsDirty)
            {
                if (!await WarnDirtyConfirmAsync(pickedRow))
                    return;
            }
            if (pickedRow?.HostingSessionName is not null)
            {
                if (!await WarnLiveSessionConfirmAsync(pickedRow))
                    return;
            }
        }

        // Resolve the picked directory to a worktree: set WorktreePath when needed.
        string? worktreePath = null;
        // The main checkout, or a directory outside every known worktree, sends a null
        // WorktreePath; a directory inside a linked worktree sends that worktree's root path.
        var pickedDirectoryRow = GetPickedDirectoryWorktreeRow();
        if (pickedDirectoryRow is not null)
        {
            var mainRepo = NormalizeFullPath(_coordinator.LastProbe.MainRepoPath ?? string.Empty);
            var pickedIsMain = mainRepo.Length > 0 && string.Equals(NormalizeFullPath(pickedDirectoryRow.Path), mainRepo, StringComparison.OrdinalIgnoreCase);
            worktreePath = pickedIsMain ? null : pickedDirectoryRow.Path;
        }

        // MainRepoPath is sent as null on the WorkHere path.
        var result = new NewSessionResult(
            Name: effectiveName,
            WorkingDirectory: pickedDirectory,
            WorktreePath: worktreePath,
            Placement: Placement.WorkHere,
            Branch: branchName,
            SkipPermissions: SkipPermissions,
            StartPoint: startPoint,
            MainRepoPath: null,
            Model: SelectedModelAlias,
            Effort: SelectedEffortLevel);

        await RecordWorkingDirectoryToRecentsAsync(pickedDirectory).ConfigureAwait(false);
        _completion.TrySetResult(result);
    }

    /// <summary>
    /// The path is null when no branch is selected or the user cleared the suggested path.
    /// </summary>
    private async Task CreateNewWorktreeAsync(string effectiveName, string? branchName, string? startPoint)
    {
        // CreateNew sets WorktreePath only. ApplyPlacementDerivedState populates the field
        // with a sibling suggestion, but the user may still erase/clear it before submitting.
        var worktreePath = SelectedBranch is not null && !string.IsNullOrEmpty(WorktreePath)
            ? WorktreePath
            : null;

        var result = new NewSessionResult(
            Name: effectiveName,
            WorkingDirectory: WorkingDirectory.Trim(),
            WorktreePath: worktreePath,
            Placement: Placement.CreateNew,
            Branch: branchName,
            SkipPermissions: SkipPermissions,
            StartPoint: startPoint,
            MainRepoPath: _coordinator.LastProbe.MainRepoPath,
            Model: SelectedModelAlias,
            Effort: SelectedEffortLevel);

        // The worktree is added here only for a selected branch with no soft conflict and a
        // supplied callback; otherwise the result is completed directly.
        if (SelectedBranch is not null && !HasSoftConflict && _addWorktreeAsync is not null)
        {
            // Any error from a previous attempt is cleared before IsCreating is set.
            await RunOnUiAsync(() => { CreateErrorTitle = string.Empty; CreateErrorMessage = string.Empty; IsCreating = true; }).ConfigureAwait(false);
            try
            {
                var gitResult = await _addWorktreeAsync(result, CancellationToken.None).ConfigureAwait(false);
                // A non-zero exit shows the stderr text in both the banner and the toast, then
                // returns without completing, so the user can change the path and retry.
                if (gitResult.ExitCode != 0)
                {
                    var stderr = string.IsNullOrWhiteSpace(gitResult.StdErr) ? "(no stderr)" : gitResult.StdErr;
                    await RunOnUiAsync(() => { CreateErrorTitle = "Failed to create worktree"; CreateErrorMessage = stderr; }).ConfigureAwait(false);
                    _showToastError?.Invoke("Failed to create worktree", stderr);
                    return;
                }
            }
            finally
            {
                // Runs even when the callback throws, so IsCreating never stays stuck true; the
                // exception itself still propagates to the command.
                await RunOnUiAsync(() => IsCreating = false).ConfigureAwait(false);
            }
        }

        await RecordWorkingDirectoryToRecentsAsync(WorkingDirectory.Trim()).ConfigureAwait(false);
        _completion.TrySetResult(result);
    }

    /// <summary>
    /// Blank directories are skipped, and store failures are only logged so they never stop the
    /// dialog from completing.
    /// </summary>
    private async Task RecordWorkingDirectoryToRecentsAsync(string directory)
    {
        if (_recentsStore is null || string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            await _recentsStore.RecordSelectionAsync(directory).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NewSessionViewModel: failed to record working directory to recents");
        }
    }

    // Warn dialog before destructive branch switch.
    internal Task<bool> WarnDirtyConfirmAsync(WorktreeRow target)
    {
        // With no confirmation callback the switch goes ahead as if confirmed.
        if (_warnConfirmAsync is null) return Task.FromResult(true);
        var body = $"Worktree at {target.Path} has {target.ChangedFileCount} uncommitted changes. " +
                   "They'll be carried over when the branch switches. Continue?";
        return _warnConfirmAsync("Worktree has uncommitted changes", body);
    }

    /// <summary>
    /// Like the dirty-changes warning, it returns true without prompting when no confirmation
    /// callback was supplied.
    /// </summary>
    internal Task<bool> WarnLiveSessionConfirmAsync(WorktreeRow target)
    {
        if (_warnConfirmAsync is null) return Task.FromResult(true);
        var hosting = target.HostingSessionName ?? "(unknown)";
        var body = $"Worktree at {target.Path} is hosting session '{hosting}'. " +
                   "Switching the branch will change what that session sees on disk. Continue?";
        return _warnConfirmAsync("Worktree in use by another session", body);
    }

    [RelayCommand]
    public void Cancel()
    {
        // Has no effect when a create has already completed this dialog's task.
        _completion.TrySetResult(null);
    }

    [RelayCommand]
    private async Task ClickRecentAsync(RecentDirectoryRow? row)
    {
        // Directory.Exists runs before any await, on the calling thread. A missing directory is
        // only flagged as stale with its prompt shown, and neither the working directory nor the
        // probe changes.
        ArgumentNullException.ThrowIfNull(row);
        if (!Directory.Exists(row.Path))
        {
            // Mark stale and surface prompt — do not navigate.
            OnUi(() => { row.IsStale = true; row.PromptVisible = true; });
            return;
        }

        // A present directory is set, re-recorded so it ranks again in recents, and then probed
        // with the Recents source.
        await RunOnUiAsync(() => WorkingDirectory = row.Path).ConfigureAwait(false);

        if (_recentsStore is not null)
        {
            try
            {
                await _recentsStore.RecordSelectionAsync(row.Path).ConfigureAwait(false);
                await LoadRecentsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NewSessionViewModel: failed to re-rank recent click");
            }
        }

        await RunProbeAsync(row.Path, DirectorySource.Recents, CancellationToken.None).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task RemoveRecentAsync(RecentDirectoryRow? row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_recentsStore is null) return;
        try
        {
            // Removes every stored entry whose path matches ignoring case, saves a copy made with
            // a record with-expression, and then reloads the visible list.
            var current = await _recentsStore.LoadAsync().ConfigureAwait(false);
            var kept = current.EntriesOrEmpty
                .Where(e => !string.Equals(e.Path, row.Path, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var updated = current with { Entries = kept };
            await _recentsStore.SaveAsync(updated).ConfigureAwait(false);
            await LoadRecentsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "NewSessionViewModel: failed to remove recent entry");
        }
    }

    [RelayCommand]
    private void KeepStaleRecent(RecentDirectoryRow? row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Only hides the prompt; IsStale stays set on the row.
        row.PromptVisible = false;
    }
}
