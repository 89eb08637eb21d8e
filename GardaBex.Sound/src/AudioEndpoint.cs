using System.Collections.Generic;

namespace GardaBex.Sound;

/// <summary>An enumerated render endpoint (DataFlow.Render, active) — a value snapshot, kept free of NAudio
/// types so the coordinator's resolution logic is unit-testable with fake endpoints.</summary>
public sealed record AudioEndpoint(string Id, string FriendlyName, bool IsDefault);

/// <summary>Pure resolution rule: the endpoint to use now, given what was saved and whether it is still
/// connected. Never throws, never returns null while any endpoint exists.</summary>
public static class AudioDeviceResolution
{
    /// <summary>The endpoint for <paramref name="requestedId"/> if it is currently enumerated; otherwise the
    /// OS default endpoint; otherwise (no default) the first enumerated endpoint; otherwise null.</summary>
    public static AudioEndpoint? Choose(IReadOnlyList<AudioEndpoint> endpoints, AudioEndpoint? def, string? requestedId)
    {
        // A null or disconnected request falls through to the default. With endpoints [A, B] and
        // no default, requesting "C" returns A.
        if (requestedId is not null)
        {
            foreach (var e in endpoints)
                if (string.Equals(e.Id, requestedId, StringComparison.Ordinal)) return e;
        }

        if (def is not null) return def;
        // The result is null only when there is neither a default nor any endpoint. The
        // coordinator then builds with a null ID.
        return endpoints.Count > 0 ? endpoints[0] : null;
    }
}
