using System;
using System.Collections.Generic;

namespace GardaBex.Core.ModelPicker;

/// <summary>
/// Outcome of consuming a probe artefact (hook capture, transcript scrape, etc.)
/// for one adapter.
/// </summary>
public sealed record ModelPickerProbeResult(
    IReadOnlyList<ProbedModel> Models,
    IReadOnlyList<string> EffortLevels,
    string? RecommendedModelAlias,
    string? RecommendedEffortLevel,
    bool Succeeded,
    string? FailureReason)
{
	/// <summary>
	/// Gives an empty, unsuccessful result that still carries the reason, so callers can read
	/// Models and EffortLevels without null checks.
	/// </summary>
	public static ModelPickerProbeResult Failure(string reason) =>
		new(
			Models: Array.Empty<ProbedModel>(),
			EffortLevels: Array.Empty<string>(),
			RecommendedModelAlias: null,
			RecommendedEffortLevel: null,
			Succeeded: false,
			FailureReason: reason);

	/// <summary>
	/// Look up the cached <c>SupportsEffort</c> flag for a given model
	/// identifier. Returns null when the cache has no entry for that
	/// identifier or no result is available. Match is exact
	/// (ordinal-ignore-case) against <see cref="ProbedModel.Alias"/>;
	/// falls back to checking whether the identifier contains an alias.
	/// </summary>
	public bool? TryGetSupportsEffort(string? modelIdentifier)
	{
		if (string.IsNullOrEmpty(modelIdentifier) || Models.Count == 0)
			return null;

		// Lowercasing is redundant for both comparisons below, which already ignore case.
		var requested = modelIdentifier.ToLowerInvariant();
		foreach (var m in Models)
		{
			if (string.Equals(m.Alias, requested, StringComparison.OrdinalIgnoreCase))
				return m.SupportsEffort;
		}
		// Second pass only: an exact alias match always wins over a substring match, and the first
		// alias in list order contained in the identifier decides.
		foreach (var m in Models)
		{
			// Empty aliases are skipped because every string contains the empty string.
			if (m.Alias.Length > 0 && requested.Contains(m.Alias, StringComparison.OrdinalIgnoreCase))
				return m.SupportsEffort;
		}
		return null;
	}
}
