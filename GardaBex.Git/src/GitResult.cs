/*
 * Immutable value holding a git run's exit code and captured stdout and stderr.
 */
namespace GardaBex.Git;

public readonly record struct GitResult(int ExitCode, string StdOut, string StdErr);
