/*
 * Immutable saved board state: a format version and the persisted sessions. It defaults to version
 * 1 with no sessions, and Empty shares that default.
 */
using System.Collections.Generic;

namespace GardaBex.Persistence.Models;

public sealed record BoardState
{
    public static BoardState Empty { get; } = new();

    public BoardState()
    {
        Version = 1;
        Sessions = System.Array.Empty<PersistedSession>();
    }

    public int Version { get; init; }

    public IReadOnlyList<PersistedSession> Sessions { get; init; }
}
