namespace GardaBex.Core.ModelPicker;

/// <summary>
/// Refreshes the cached model catalog in the background and broadcasts the latest
/// <see cref="ModelPickerProbeResult"/> to subscribers.
/// </summary>
public interface IModelPickerProbeService
{
    /// <summary>Raised every time a fresh probe result replaces the cached one.</summary>
    event Action<ModelPickerProbeResult> ResultChanged;

    /// <summary>Latest cached probe result, or <see langword="null"/> before the first one lands.</summary>
    ModelPickerProbeResult? CurrentResult { get; }

    /// <summary>Starts the cache refresh loop.</summary>
    /// <returns>Task that completes when the loop is running.</returns>
    Task StartAsync(CancellationToken ct);
}
