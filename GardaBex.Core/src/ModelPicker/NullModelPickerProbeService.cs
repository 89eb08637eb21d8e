namespace GardaBex.Core.ModelPicker;

/// <summary>
/// No-op kept for any code path that still requires a non-null
/// <see cref="IModelPickerProbeService"/> (test shells, headless host
/// scenarios). It never produces a result.
/// </summary>
public sealed class NullModelPickerProbeService : IModelPickerProbeService
{
	/// <summary>
	/// Never raised; the result never changes.
	/// </summary>
	public event Action<ModelPickerProbeResult>? ResultChanged;

	public ModelPickerProbeResult? CurrentResult
		=> null;

	public Task StartAsync(CancellationToken ct)
		=> Task.CompletedTask;
}
