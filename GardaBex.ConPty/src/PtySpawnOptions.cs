/*
 * Spawn settings: command line and working directory are required, Environment is nullable in type
 * but rejected as null by the factory, and the terminal defaults to 80 columns by 24 rows.
 */
using System.Collections.Generic;

namespace GardaBex.ConPty;

public sealed record PtySpawnOptions
{
    public required string CommandLine { get; init; }

    public required string WorkingDirectory { get; init; }

    public IReadOnlyDictionary<string, string>? Environment { get; init; }

    public short Columns { get; init; } = 80;

    public short Rows { get; init; } = 24;
}
