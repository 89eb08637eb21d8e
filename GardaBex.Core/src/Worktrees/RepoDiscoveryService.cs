using GardaBex.Git;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using Serilog;

namespace GardaBex.Core.Worktrees;

/// <summary>
/// One repository root, ready to render as a top-level flat-list entry.
/// <paramref name="HasActiveSession"/> distinguishes a repo a session currently
/// lives under from a user-added but otherwise-empty repo — only the latter
/// offers the "Remove" path, because removing a repo with live sessions would
/// orphan them from the tree.
/// </summary>
public sealed record DiscoveredRepo(
    string RepoRoot,
    bool HasActiveSession,
    bool IsManuallyAdded)
{
    /// <summary>True only for a manually-added entry with no active session — the one case the tray "Remove" item is meaningful for.</summary>
    public bool CanManuallyRemove => IsManuallyAdded && !HasActiveSession;
}

/// <summary>
/// Discovers repositories for the flat tree: (1) every repo any session
/// currently points at, plus (2) every path in the manually-added repos store.
/// Auto-clears any manually-added repo a session now lives under.
/// </summary>
public sealed class RepoDiscoveryService
{
    private readonly IGitService _git;
    private readonly IManuallyAddedReposStore _store;
    private readonly ILogger _logger;

    /// <summary>DI constructor.</summary>
    public RepoDiscoveryService(IGitService git, IManuallyAddedReposStore store, ILogger logger)
    {
        _git = git ?? throw new ArgumentNullException(nameof(git));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Discovers the repo roots for the flat tree, given every session's working
    /// directory. Runs the manually-added auto-clear first (a no-op when no
    /// session lives under a manually-added repo).
    /// Order: active-session repos first (deduplicated), then manually-added
    /// repos that had no active session. A non-git path, an unresolvable path,
    /// or a path whose repo-root resolution throws is logged and skipped rather
    /// than failing the whole pass.
    /// </summary>
    /// <param name="sessionPaths">Every live/pending session's working directory (main checkout or a linked worktree).</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<IReadOnlyList<DiscoveredRepo>> DiscoverAsync(
        IReadOnlyList<string> sessionPaths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sessionPaths);

        // Roots are resolved before the auto-clear so a pin under a live session is dropped from
        // the store before the manual list is loaded below.
        var activeRoots = await ResolveActiveRepoRootsAsync(sessionPaths, ct).ConfigureAwait(false);
        await AutoClearAsync(activeRoots, ct).ConfigureAwait(false);

        // The store is reloaded after the auto-clear rather than reused, so entries removed in
        // this pass never reappear as manual rows.
        var manual = await _store.LoadAsync(ct).ConfigureAwait(false);
        var manualRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stored paths go through the same normalisation as resolved roots; without it a trailing
        // separator or different casing would list one repo twice.
        foreach (var entry in manual.EntriesOrEmpty) manualRoots.Add(Normalise(entry.Path));

        var ordered = new List<DiscoveredRepo>();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Active roots come first, so a repo in both sets is emitted once with both flags taken
        // from the two sets.
        foreach (var root in activeRoots.Concat(manualRoots))
        {
            // The set compares case-insensitively, so "C:\Repo" and "c:\repo" collapse into one
            // entry.
            if (!emitted.Add(root)) continue;
            ordered.Add(new DiscoveredRepo(root,
                HasActiveSession: activeRoots.Contains(root),
                IsManuallyAdded: manualRoots.Contains(root)));
        }

        return ordered;
    }

    /// <summary>
    /// Drops any manually-added repo a live session now lives under (the folder
    /// became actively watched, so the manual pin is redundant). This method
    /// does NOT emit change notifications; the caller is responsible for any
    /// UI refresh it wants after the store rewrites.
    /// </summary>
    /// <param name="sessionPaths">Every live/pending session's working directory.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task AutoClearForSessionPathsAsync(
        IReadOnlyList<string> sessionPaths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sessionPaths);
        var activeRoots = await ResolveActiveRepoRootsAsync(sessionPaths, ct).ConfigureAwait(false);
        await AutoClearAsync(activeRoots, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops every manually-added entry whose (normalised) path is among <paramref name="activeRoots"/>.
    /// No-ops cheaply (no I/O at all) when <paramref name="activeRoots"/> is empty.
    /// </summary>
    private async Task AutoClearAsync(HashSet<string> activeRoots, CancellationToken ct)
    {
        // An empty set matches nothing, so the store is never read when no session resolved to a
        // repo.
        if (activeRoots.Count == 0) return;

        var manual = await _store.LoadAsync(ct).ConfigureAwait(false);
        foreach (var entry in manual.EntriesOrEmpty)
        {
            // A stored entry is removed by its original, un-normalised path, because that is the
            // key the store holds.
            if (!activeRoots.Contains(Normalise(entry.Path))) continue;

            _logger.Information("RepoDiscoveryService: auto-clearing manually-added repo {Repo} — a session now lives there", entry.Path);
            await _store.RemoveAsync(entry.Path, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves every distinct, non-blank session path to its repo's main
    /// working tree (via <see cref="IGitService.GetMainRepoPathAsync"/>) and
    /// returns the deduplicated normalised root set. Paths that fail to resolve
    /// are skipped.
    /// </summary>
    private async Task<HashSet<string>> ResolveActiveRepoRootsAsync(
        IReadOnlyList<string> sessionPaths, CancellationToken ct)
    {
        // Blank paths are dropped and duplicates collapsed before resolving, so each distinct
        // directory costs one git lookup.
        var distinctPaths = sessionPaths.Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // All paths resolve concurrently; a failure in one returns null from ResolveRepoRootAsync
        // instead of faulting the whole WhenAll.
        var resolvedRoots = await Task.WhenAll(distinctPaths.Select(p => ResolveRepoRootAsync(p, ct)).ToArray()).ConfigureAwait(false);

        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in resolvedRoots)
        {
            if (root is not null) roots.Add(root);
        }

        return roots;
    }

    /// <summary>
    /// Resolves one path to its repo's main working tree, or <c>null</c>
    /// (with a debug log on failure) when the path isn't a git repo or its
    /// main path can't be resolved.
    /// </summary>
    private async Task<string?> ResolveRepoRootAsync(string path, CancellationToken ct)
    {
        try
        {
            if (!await _git.IsGitRepoAsync(path, ct).ConfigureAwait(false)) return null;

            // Normalise the main path so membership tests line up regardless of casing or trailing separators.
            var mainPath = await _git.GetMainRepoPathAsync(path, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(mainPath) ? null : Normalise(mainPath);
        }
        catch (Exception ex)
        {
            // Logged at Debug only, because a non-repo or vanished directory is an expected input
            // and is simply skipped.
            _logger.Debug(ex, "RepoDiscoveryService: failed to resolve repo root for {Path}", path);
            return null;
        }
    }

    private static string Normalise(string path)
    {
        try
        {
            // Example: "C:\src\repo\" and "C:\src\repo" both become "C:\src\repo", so set
            // membership lines up.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // GetFullPath throws on malformed paths; the fallback trims separators only, keeping a
            // usable key.
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
