using GardaBex.Git;

namespace GardaBex.UI.Files;

/// <summary>
/// Backend for the @-mention file picker. Enumerates files under a workspace
/// root once and caches the result keyed by root path; subsequent calls with the
/// same root are served from the cache so the autocomplete stays snappy as the
/// user types.
///
/// Enumeration source priority:
///   1. <see cref="IGitService.ListWorkspaceFilesAsync"/> when a git service is supplied and returns a list.
///   2. Filesystem walk fallback otherwise.
///
/// Filtering is pure over the cached list: an ordinal-ignore-case "contains"
/// match, results sorted so that hits where query is a prefix appear before
/// mid-string hits, then alphabetically by filename.
/// </summary>
public sealed class WorkspaceFileSearch
{
    /// <summary>
    /// Null disables the git source entirely, so every enumeration takes the filesystem walk.
    /// </summary>
    private readonly IGitService? _git;
    /// <summary>
    /// Paired with _cache: both are set together after a successful enumeration and cleared
    /// together by Invalidate.
    /// </summary>
    private string? _cachedRoot;
    private IReadOnlyList<WorkspaceFile>? _cache;

    public WorkspaceFileSearch(IGitService? git) => _git = git;

    /// <summary>
    /// Drop the cached enumeration. Use when the workspace's contents may have
    /// changed (e.g. the user added files through Explorer).
    /// </summary>
    public void Invalidate()
    {
        _cachedRoot = null;
        _cache = null;
    }

    /// <summary>
    /// Cached enumeration of files under <paramref name="root"/> (the relative path
    /// ends up in <see cref="WorkspaceFile.RelativePath"/>, the absolute one in
    /// <see cref="WorkspaceFile.FullPath"/>). Returns the cached list when the
    /// root hasn't changed; otherwise re-enumerates.
    ///
    /// Returns an empty list for an empty root. The filesystem walk skips
    /// directories and entries it can't read, so a missing root produces no
    /// results rather than blowing up the input bar.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceFile>> EnumerateAsync(string root, CancellationToken ct = default)
    {
        // Checked before the cache, so an empty root never hits or replaces the cached list.
        if (string.IsNullOrEmpty(root))
        {
            return Array.Empty<WorkspaceFile>();
        }

        // Cache hit: same root as the last enumeration.
        if (_cache is not null && PathsEqual(_cachedRoot, root))
        {
            return _cache;
        }

        // The cache holds one root at a time; a different root replaces the previous list rather
        // than adding to it.
        IReadOnlyList<WorkspaceFile> result;
        // A null list from git means "no answer" and falls through to the walk, while an empty
        // list is cached as zero files.
        IReadOnlyList<string>? relative = _git is null
            ? null
            : await _git.ListWorkspaceFilesAsync(root, ct).ConfigureAwait(false);

        if (relative is not null)
        {
            result = BuildFromRelative(root, relative);
        }
        else
        {
            // The walk is synchronous and can be long, so it runs off the caller's thread; ct only
            // stops it before it starts, not midway.
            result = await Task.Run(() => FilesystemWalk(root), ct).ConfigureAwait(false);
        }

        // Both fields are written only after enumeration finishes, so a cancelled or throwing call
        // leaves the previous cache in place.
        _cachedRoot = root;
        _cache = result;
        return result;
    }

    /// <summary>
    /// Filter the cached file list to those whose <see cref="WorkspaceFile.Name"/>
    /// contains <paramref name="query"/> (case-insensitive). Results are sorted so
    /// that file names which start with the query come ahead of mid-string
    /// matches; ties are broken alphabetically by name then by relative path so
    /// the order is deterministic. Truncates to <paramref name="cap"/> so the
    /// dropdown can never scroll past a sensible visual cap.
    ///
    /// Pure function over the input list — no I/O. The supplied
    /// <paramref name="files"/> list isn't mutated; we copy into a
    /// collection we sort locally.
    /// </summary>
    public static IReadOnlyList<WorkspaceFile> Filter(
        IReadOnlyList<WorkspaceFile> files,
        string query,
        int cap)
    {
        // Also avoids Contains("") matching every file.
        if (string.IsNullOrEmpty(query))
        {
            // Match nothing rather than show the whole tree on an empty query —
            // we want a stable empty contract.
            return Array.Empty<WorkspaceFile>();
        }

        var matches = new List<WorkspaceFile>();
        foreach (WorkspaceFile f in files)
        {
            if (f.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(f);
            }
        }

        // Order: prefix hits first, then name, then relative path. For query "app", "App.cs" sorts
        // before "MyApp.cs" even though "M" would not sort first alphabetically.
        matches.Sort((a, b) =>
        {
            bool aPrefix = a.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase);
            bool bPrefix = b.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase);
            if (aPrefix != bPrefix)
            {
                return aPrefix ? -1 : 1;
            }
            int nameCmp = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (nameCmp != 0) return nameCmp;
            return string.Compare(a.RelativePath, b.RelativePath, StringComparison.OrdinalIgnoreCase);
        });

        // A cap of zero or less returns nothing, and a negative cap throws from GetRange.
        if (matches.Count <= cap)
        {
            return matches;
        }
        // GetRange copies, so callers never get a view into the sorted list.
        return matches.GetRange(0, cap);
    }

    private static IReadOnlyList<WorkspaceFile> BuildFromRelative(string root, IReadOnlyList<string> relative)
    {
        var result = new List<WorkspaceFile>(relative.Count);
        foreach (string rel in relative)
        {
            // Normalize to forward slashes so the rest of the pipeline sees a
            // consistent representation, independent of the OS that produced
            // the list.
            string normalized = rel.Replace('\\', '/');
            int slash = normalized.LastIndexOf('/');
            // A path with no slash is its own file name; a trailing slash would give an empty
            // name.
            string name = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
            // The on-disk path uses the OS separator while RelativePath keeps forward slashes, so
            // "src/a.cs" under root "C:\w" gives "C:\w\src\a.cs".
            string full = Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar));
            result.Add(new WorkspaceFile(name, normalized, full));
        }
        return result;
    }

    /// <summary>
    /// Walk the directory tree manually when git isn't available. We DON'T recurse into
    /// the .git directory itself but otherwise enumerate everything — this is the path
    /// taken for non-git workspaces.
    /// </summary>
    private static IReadOnlyList<WorkspaceFile> FilesystemWalk(string root)
    {
        var result = new List<WorkspaceFile>();
        // An explicit stack rather than recursion, so deep trees can't overflow the call stack.
        // The order is depth-first, and the result is unsorted.
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            string current = stack.Pop();
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(current);
            }
            catch
            {
                continue;
            }

            foreach (string entry in entries)
            {
                bool isDir;
                try
                {
                    isDir = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                }
                catch
                {
                    continue;
                }

                string name = Path.GetFileName(entry);
                if (isDir)
                {
                    // Only a directory named ".git" is pruned; a file named ".git" (as in
                    // worktrees) is still listed.
                    if (string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    stack.Push(entry);
                }
                else
                {
                    // Forward slashes match BuildFromRelative, so both sources produce the same
                    // RelativePath shape.
                    string rel = Path.GetRelativePath(root, entry).Replace('\\', '/');
                    result.Add(new WorkspaceFile(name, rel, entry));
                }
            }
        }

        return result;
    }

    private static bool PathsEqual(string? a, string? b)
    {
        // Two nulls compare equal, while null and a real path compare unequal.
        if (a is null || b is null)
        {
            return a == b;
        }
        try
        {
            // Compare normalized absolute paths so e.g. trailing-slash or
            // forward/backslash variants still hit the same cache slot.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
