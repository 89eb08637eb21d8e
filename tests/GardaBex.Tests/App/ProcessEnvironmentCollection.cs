namespace GardaBex.Tests.App;

/// <summary>
/// Tests that point the process's profile folders (XDG_CONFIG_HOME, XDG_DATA_HOME) or PATH at temp
/// folders. The collection runs alone, after the parallel ones, so no other test sees the change.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection
{
    public const string Name = "Process environment";
}
