using System.Collections.Generic;

namespace GardaBex.Core.ModelPicker;

/// <summary>
/// One model entry surfaced by a per-adapter probe artefact consumer.
/// </summary>
public sealed record ProbedModel(
    string Alias,
    string? DisplayName,
    string? Description,
    bool SupportsEffort,
    IReadOnlyList<string>? EffortLevels,
    string? DefaultEffort);
