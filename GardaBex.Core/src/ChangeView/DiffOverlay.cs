using GardaBex.Git;

namespace GardaBex.Core.ChangeView;

/// <summary>
/// Tags diff lines by whether they originate in committed history or were
/// introduced by the working tree.
/// </summary>
public static class DiffOverlay
{
    /// <summary>Tags added and deleted lines in <paramref name="full"/> whose content also
    /// appears in <paramref name="committed"/> as <see cref="DiffOrigin.Committed"/>; other
    /// added and deleted lines become <see cref="DiffOrigin.Uncommitted"/>, and all remaining
    /// lines <see cref="DiffOrigin.Committed"/>.</summary>
    public static DiffModel Merge(DiffModel full, DiffModel committed)
    {
        ArgumentNullException.ThrowIfNull(full);
        ArgumentNullException.ThrowIfNull(committed);
        // Per path, a multiset of committed line contents: content to remaining count.
        var committedAdds = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var committedDeletes = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var file in committed.Files)
        {
            foreach (var hunk in file.Hunks)
            {
                foreach (var line in hunk.Lines)
                {
                    switch (line.Kind)
                    {
                        case DiffLineKind.Added:
                            Increment(committedAdds, file.Path, line.Content);
                            break;
                        case DiffLineKind.Deleted:
                            Increment(committedDeletes, file.Path, line.Content);
                            break;
                    }
                }
            }
        }

        var files = new List<DiffFile>(full.Files.Count);
        foreach (var file in full.Files)
        {
            // Binary or hunkless files pass through untouched, with no origin tags set.
            if (file.IsBinary || file.Hunks.Count == 0)
            {
                files.Add(file);
                continue;
            }
            // A path with no committed lines leaves the bag null, so every add or delete there
            // becomes Uncommitted.
            committedAdds.TryGetValue(file.Path, out var addBag);
            committedDeletes.TryGetValue(file.Path, out var deleteBag);
            var hunks = new List<DiffHunk>(file.Hunks.Count);
            foreach (var hunk in file.Hunks)
            {
                var lines = new List<DiffLine>(hunk.Lines.Count);
                foreach (var line in hunk.Lines)
                {
                    // Matching is by content only, not position; each committed copy tags at most
                    // one line. Example: two committed "}" adds and three in full give Committed,
                    // Committed, Uncommitted in file order.
                    var origin = line.Kind switch
                    {
                        DiffLineKind.Added => Consume(addBag, line.Content) ? DiffOrigin.Committed : DiffOrigin.Uncommitted,
                        DiffLineKind.Deleted => Consume(deleteBag, line.Content) ? DiffOrigin.Committed : DiffOrigin.Uncommitted,
                        _ => DiffOrigin.Committed,
                    };
                    lines.Add(line with { Origin = origin });
                }
                hunks.Add(hunk with { Lines = lines });
            }
            files.Add(file with { Hunks = hunks });
        }
        return new DiffModel(files);
    }

    private static void Increment(Dictionary<string, Dictionary<string, int>> map, string path, string content)
    {
        if (!map.TryGetValue(path, out var bag))
        {
            bag = new Dictionary<string, int>(StringComparer.Ordinal);
            map[path] = bag;
        }
        // First sighting sets 1, later ones add 1.
        bag[content] = bag.TryGetValue(content, out var count) ? count + 1 : 1;
    }

    /// <summary>Consumes the line's content from the bag and reports whether it matched.</summary>
    private static bool Consume(Dictionary<string, int>? bag, string content)
    {
        if (bag is null) return false;
        // A count of zero means every committed copy was already used by an earlier line.
        if (bag.TryGetValue(content, out var count) && count > 0)
        {
            bag[content] = count - 1;
            return true;
        }
        return false;
    }
}
