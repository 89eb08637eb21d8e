/*
 * Carries the non-blank version string announced when an update is available.
 */
namespace GardaBex.Core.Updates;

public sealed class UpdateAvailableEventArgs : EventArgs
{
    public UpdateAvailableEventArgs(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Version = version;
    }

    public string Version { get; }
}
