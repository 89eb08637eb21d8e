using GardaBex.ConPty;
using GardaBex.Git;

namespace GardaBex.Core.ChangeView;

/// <summary>
/// Owns the inline-comment basket for one session: pins review notes to diff
/// lines, persists them, reconciles staleness against the latest diff, and
/// flushes them to the session's PTY as one bracketed paste.
/// </summary>
public sealed class CommentBasketService
{
    /// <summary>
    /// Persistence for this session's basket; every mutation saves a full snapshot through it.
    /// </summary>
    private readonly ICommentBasketStore _store;
    /// <summary>
    /// Guards _entries; saves run outside the lock on a copied array so callers never block on I/O.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Anchor key is (FilePath ordinal, Line, OnDeletedLine); at most one entry per key.
    /// </summary>
    private readonly List<CommentBasketEntry> _entries = new();

    /// <summary>Initialises a new instance.</summary>
    public CommentBasketService(ICommentBasketStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>Current entries snapshot.</summary>
    public IReadOnlyList<CommentBasketEntry> Entries
    {
        // Returns a copy so callers can iterate while other threads mutate the basket.
        get { lock (_gate) return _entries.ToArray(); }
    }

    /// <summary>Loads the basket from the store, replacing the in-memory entries.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Awaited outside the lock; the loaded list then wholly replaces any entries added
        // meanwhile.
        var loaded = await _store.LoadAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            _entries.Clear();
            _entries.AddRange(loaded.Entries);
        }
    }

    /// <summary>Pins or replaces a comment on a specific file/line pair.</summary>
    public Task AddOrUpdateAsync(string filePath, int line, string comment, bool onDeletedLine = false, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        var entry = new CommentBasketEntry
        {
            FilePath = filePath,
            Line = line,
            Comment = comment ?? string.Empty,
            IsStale = false,
            OnDeletedLine = onDeletedLine,
        };
        CommentBasketEntry[] snapshot;
        lock (_gate)
        {
            // Same file and line on opposite sides are distinct anchors, so a deleted-line and a
            // new-side comment can coexist.
            int index = IndexOf(filePath, line, onDeletedLine);
            // Replacing in place keeps the entry's original position, so flush order stays
            // insertion order.
            if (index >= 0) _entries[index] = entry;
            else _entries.Add(entry);
            snapshot = _entries.ToArray();
        }
        return PersistAsync(snapshot, ct);
    }

    /// <summary>Removes a pinned comment by anchor.</summary>
    public Task RemoveAsync(string filePath, int line, bool onDeletedLine = false, CancellationToken ct = default)
    {
        CommentBasketEntry[] snapshot;
        lock (_gate)
        {
            int removed = _entries.RemoveAll(e => e.Line == line && e.OnDeletedLine == onDeletedLine
                && string.Equals(e.FilePath, filePath, StringComparison.Ordinal));
            // No match means nothing to save; skips a redundant write.
            if (removed == 0) return Task.CompletedTask;
            snapshot = _entries.ToArray();
        }
        return PersistAsync(snapshot, ct);
    }

    /// <summary>Clears every pinned comment.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Already empty; skips a redundant write.
            if (_entries.Count == 0) return Task.CompletedTask;
            _entries.Clear();
        }
        return PersistAsync(Array.Empty<CommentBasketEntry>(), ct);
    }

    /// <summary>Recomputes per-entry staleness against the latest diff and persists the flags.</summary>
    public Task ReconcileAsync(DiffModel diff, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(diff);
        CommentBasketEntry[]? snapshot;
        lock (_gate)
        {
            bool changed = false;
            for (int i = 0; i < _entries.Count; i++)
            {
                bool exists = LineExists(diff, _entries[i]);
                // Equal values here mean the flag is out of date: an existing line flagged stale,
                // or a missing line not flagged.
                if (exists == _entries[i].IsStale)
                {
                    _entries[i] = _entries[i] with { IsStale = !exists };
                    changed = true;
                }
            }
            // Only writes when some flag actually flipped.
            if (!changed) return Task.CompletedTask;
            snapshot = _entries.ToArray();
        }
        return PersistAsync(snapshot, ct);
    }

    /// <summary>Writes every pinned comment to the session's PTY as a single
    /// bracketed paste, then removes the sent entries from the basket.</summary>
    public Task FlushAsync(IPtySession pty, string intro, CancellationToken ct = default)
    {
        CommentBasketEntry[] snapshot;
        // Copy under the lock, then format and write outside it.
        lock (_gate) snapshot = _entries.ToArray();
        return FlushAsync(pty, intro, snapshot, ct);
    }

    /// <summary>Writes a caller-supplied comment snapshot to the session's PTY,
    /// then removes exactly those entries from the basket and persists the rest.</summary>
    public async Task FlushAsync(IPtySession pty, string intro, IReadOnlyList<CommentBasketEntry> entriesToSend, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pty);
        ArgumentNullException.ThrowIfNull(entriesToSend);
        // An empty snapshot sends nothing, so no stray empty paste or Enter reaches the agent.
        if (entriesToSend.Count == 0) return;
        string body = CommentFlushFormatter.Format(intro, entriesToSend);
        // ESC[200~ ... ESC[201~ are the xterm bracketed-paste control sequences;
        // the receiving program treats this as a single paste event.
        string payload = "\x1b[200~" + body + "\x1b[201~" + '\r';
        // If the write throws, the method exits before removal, so the comments stay in the basket
        // for a retry.
        await pty.WriteAsync(System.Text.Encoding.UTF8.GetBytes(payload), ct).ConfigureAwait(false);
        // Remove only the sent entries, and only after the write succeeded.
        CommentBasketEntry[] remaining;
        lock (_gate)
        {
            // Matches by anchor, not reference, so an entry edited during the write is removed
            // too; entries added meanwhile on other anchors survive.
            foreach (var entry in entriesToSend)
                _entries.RemoveAll(e => e.Line == entry.Line && e.OnDeletedLine == entry.OnDeletedLine
                    && string.Equals(e.FilePath, entry.FilePath, StringComparison.Ordinal));
            remaining = _entries.ToArray();
        }
        await PersistAsync(remaining, ct).ConfigureAwait(false);
    }

    private int IndexOf(string filePath, int line, bool onDeletedLine)
    {
        return _entries.FindIndex(e => e.Line == line && e.OnDeletedLine == onDeletedLine
            && string.Equals(e.FilePath, filePath, StringComparison.Ordinal));
    }

    private static bool LineExists(DiffModel diff, CommentBasketEntry entry)
    {
        // A deleted-line comment anchors on the old-side line number;
        // everything else anchors on the new-side.
        foreach (var file in diff.Files)
        {
            if (!string.Equals(file.Path, entry.FilePath, StringComparison.Ordinal)) continue;
            foreach (var hunk in file.Hunks)
            {
                foreach (var de in hunk.Lines)
                {
                    if (entry.OnDeletedLine)
                    {
                        // Old-side line numbers of context lines are not accepted for deleted-line
                        // anchors, only removed lines.
                        if (de.Kind != DiffLineKind.Deleted) continue;
                        if (de.OldLineNumber == entry.Line) return true;
                    }
                    else
                    {
                        // Any line kind with that new-side number counts, including unchanged
                        // context lines.
                        if (de.NewLineNumber == entry.Line) return true;
                    }
                }
            }
        }
        // A file absent from the diff marks all its entries stale.
        return false;
    }

    private Task PersistAsync(IReadOnlyList<CommentBasketEntry> snapshot, CancellationToken ct)
    {
        var record = new CommentBasket { Entries = snapshot };
        return _store.SaveAsync(record, ct);
    }
}
