namespace GardaBex.Core.Updates;

/// <summary>
/// The auto-update surface: checks for a newer build, downloads and stages it,
/// and restarts onto it.
/// </summary>
public interface IUpdateService
{
    /// <summary>The running build's version.</summary>
    SemanticVersionRecord CurrentVersion { get; }

    /// <summary>When the last check finished, or null before the first one.</summary>
    DateTimeOffset? LastCheckedUtc { get; }

    /// <summary>The result of the last check.</summary>
    UpdateCheckResult LastCheckResult { get; }

    /// <summary>True when the running build is an installed one.</summary>
    bool IsInstalled { get; }

    /// <summary>The running build's release-notes HTML.</summary>
    string CurrentVersionNotesHtml { get; }

    /// <summary>Release-notes HTML for the advertised build.</summary>
    string AdvertisedVersionNotesHtml { get; }

    /// <summary>Raised when a newer build than the running one is available.</summary>
    event EventHandler<UpdateAvailableEventArgs>? UpdateAvailable;

    /// <summary>Raised every time a check finishes, whatever the outcome.</summary>
    event EventHandler<UpdateCheckResult>? CheckCompleted;

    /// <summary>Checks once for a newer build.</summary>
    Task CheckForUpdateAsync(CancellationToken ct);

    /// <summary>Downloads and stages the advertised build; progress 0-100.</summary>
    Task DownloadStagedAsync(IProgress<int> progress, CancellationToken ct);

    /// <summary>
    /// Applies the staged build and restarts.
    /// </summary>
    Task ApplyAndRestartAsync(CancellationToken ct);

    /// <summary>Starts the background check loop.</summary>
    void StartAutoCheck();

    /// <summary>Stops the background check loop.</summary>
    void StopAutoCheck();
}
