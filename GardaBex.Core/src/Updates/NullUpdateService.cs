namespace GardaBex.Core.Updates;

/// <summary>
/// A no-op <see cref="IUpdateService"/> for headless contexts: no update
/// fetch, no check, no stage. <see cref="IsInstalled"/> is <c>false</c> and
/// every notes property is empty.
/// </summary>
public sealed class NullUpdateService : IUpdateService
{
    /// <inheritdoc />
    public event EventHandler<UpdateAvailableEventArgs>? UpdateAvailable { add { } remove { } }

    /// <inheritdoc />
    public event EventHandler<UpdateCheckResult>? CheckCompleted { add { } remove { } }

    /// <inheritdoc />
    public SemanticVersionRecord CurrentVersion { get; } = SemanticVersionRecord.FromEntryAssembly();

    /// <inheritdoc />
    public DateTimeOffset? LastCheckedUtc => null;

    /// <inheritdoc />
    public UpdateCheckResult LastCheckResult => UpdateCheckResult.NeverChecked;

    /// <inheritdoc />
    public bool IsInstalled => false;

    /// <inheritdoc />
    public string CurrentVersionNotesHtml => "";

    /// <inheritdoc />
    public string AdvertisedVersionNotesHtml => "";

    /// <inheritdoc />
    public Task CheckForUpdateAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task DownloadStagedAsync(IProgress<int>? progress, CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task ApplyAndRestartAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public void StartAutoCheck()
    {
    }

    /// <inheritdoc />
    public void StopAutoCheck()
    {
    }
}
