/*
 * Loads and saves a BoardState asynchronously, with optional cancellation.
 */
using GardaBex.Persistence.Models;

namespace GardaBex.Persistence;

public interface IStateStore
{
    Task<BoardState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(BoardState state, CancellationToken ct = default);
}
