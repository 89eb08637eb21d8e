/*
 * Holds one string each for the Waiting, Working, Errored and Stopped statuses.
 */
namespace GardaBex.Persistence.Models;

public sealed record StatusColorScheme(string Waiting, string Working, string Errored, string Stopped);
