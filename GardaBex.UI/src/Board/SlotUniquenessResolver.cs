namespace GardaBex.UI.Board;

/// <summary>
/// Pure-C# enforcement of the slot-uniqueness invariant.
///
/// Walks a sequence of (id, slotIndex) tuples in order and clears every
/// duplicate slot after the first occurrence, so the caller can write the
/// now-unique slots back wherever they are kept.
///
/// "Clear" here is NULL — never reassignment.
///
/// The implementation is intentionally side-effect-free (no logger, no
/// settings touched) so it's trivially unit-testable and the caller can
/// decide whether to persist, propagate, or just hand the cleared values
/// on.
/// </summary>
public static class SlotUniquenessResolver
{
    /// <summary>
    /// Walk <paramref name="sessions"/> in order. The first session to claim a
    /// given slot keeps it; every subsequent session that wants the same
    /// slot has its slot cleared. Null slots are passed through unchanged.
    /// </summary>
    /// <param name="sessions">
    /// The candidate sequence — caller controls priority by ordering.
    /// </param>
    /// <returns>
    /// One entry per input item, same order, with any post-collision slot
    /// rewritten to <c>null</c>. The caller can compare entries to detect
    /// what changed.
    /// </returns>
    public static IReadOnlyList<(Guid Id, int? SlotIndex)> Resolve(
        IReadOnlyList<(Guid Id, int? SlotIndex)> sessions)
    {
        // An empty list returns an empty result; only a null list throws.
        ArgumentNullException.ThrowIfNull(sessions);

        // Track which slots have been claimed by an earlier session.
        var seen = new HashSet<int>();
        // Pre-sized because the output always has exactly one entry per input, which callers rely
        // on to pair results with inputs by index.
        var resolved = new List<(Guid, int?)>(sessions.Count);

        foreach (var (id, slot) in sessions)
        {
            // HashSet.Add returns false when the slot was already taken, so the check and the
            // claim happen in one step; null slots never enter the set and never collide.
            if (slot is int claimed && !seen.Add(claimed))
            {
                // Collision — this session loses the slot.
                resolved.Add((id, null));
                // The losing session is not moved to a free slot; given slots [2, 2, 2] the result
                // is [2, null, null].
                continue;
            }
            resolved.Add((id, slot));
        }

        return resolved;
    }
}
