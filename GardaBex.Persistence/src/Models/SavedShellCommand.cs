/*
 * Positional record: instances with equal Id, Title and Command compare equal.
 */
namespace GardaBex.Persistence.Models;

public sealed record SavedShellCommand(string Id, string Title, string Command);
