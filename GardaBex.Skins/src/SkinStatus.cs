using System.Collections.Immutable;

namespace GardaBex.Skins;

/// <summary>String constants for agent status values as they appear on the wire.</summary>
public static class SkinStatus
{
    /// <summary>
    /// These strings are compared against wire values, so changing any spelling or casing breaks
    /// matching with senders.
    /// </summary>
    public const string Stopped = "Stopped";
    public const string Starting = "Starting";
    public const string Running = "Running";
    public const string Waiting = "Waiting";
    public const string Working = "Working";
    public const string WaitingForPermission = "WaitingForPermission";
    public const string Errored = "Errored";

    /// <summary>All 7 status values.</summary>
    public static readonly ImmutableArray<string> All =
    [
        Stopped, Starting, Running, Waiting, Working, WaitingForPermission, Errored,
    ];
}
