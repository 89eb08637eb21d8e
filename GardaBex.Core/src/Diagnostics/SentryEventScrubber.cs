using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sentry;

namespace GardaBex.Core.Diagnostics;

/// <summary>
/// Pure scrub helper for <see cref="SentryOptions.SetBeforeSend"/>. Mutates the
/// live <see cref="SentryEvent"/> in place and returns it, or returns
/// <see langword="null"/> to drop it. Throws an <see cref="ArgumentNullException"/>
/// when <paramref name="evt"/> is <see langword="null"/>.
///
/// Redaction patterns:
/// <list type="bullet">
/// <item>A path segment matching the Windows-user-directory shape
/// (<c>[A-Za-z]:\Users\&lt;name&gt;</c>).</item>
/// <item>Correlators (guids), JWT-shaped strings and the literal update
/// feed URL wired in at boot.</item>
/// </list>
/// Each is applied to the message, the logger name, every exception's type /
/// value / module, every stack frame's path / file / module, every breadcrumb
/// message and data value, and every string-valued extra — a correlator can
/// land in a stack frame just as easily as in a message body.
///
/// <para>
/// Drops the event when, after the scrub, it carries no message and no
/// exception value but some frame still names a user-directory-shaped path —
/// per the design's "drop rather than send PII. Surface raw mode in settings
/// for support" honest-limit.
/// </para>
/// </summary>
public static class SentryEventScrubber
{
    // The [Windows user segment] regex deliberately matches the literal
    // `\Users\<anything-but-separator>` shape rather than guessing which
    // drive letters are "user drives": a CI / container path with a
    // <c>\Users\runner\…</c> shape is also a real user-directory leak.
    private static readonly Regex WindowsUserSegmentRegex = new(
        @"[A-Za-z]:[\\/]Users[\\/][^\\/""'<>:|?*\s]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Word boundaries keep a GUID-shaped run inside a longer hex string from being partly
    /// replaced.
    /// </summary>
    private static readonly Regex GuidRegex = new(
        @"\b[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\b",
        RegexOptions.Compiled);

    // Shape-only: `eyJ` (base64 of `{"`) is the conventional JSON header-segment
    // opener. The length floor avoids matching short base64 fragments that
    // incidentally start with `eyJ`.
    private static readonly Regex JwtRegex = new(
        @"eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Every matched drive letter is rewritten to C:, so the original drive is not kept in the
    /// output.
    /// </summary>
    private const string WindowsUserSegmentReplacement = @"C:\Users\<redacted>";
    private const string GuidReplacement = "<correlator>";
    private const string JwtReplacement = "<jwt>";
    private const string UpdateFeedUrlReplacement = "<update-feed-url>";

    private static readonly object s_updateFeedUrlGate = new();
    private static Regex? s_updateFeedUrlRegex;

    /// <summary>
    /// Wire the literal update feed URL into the scrubber from the
    /// composition root. The scrubber stays free of <c>IConfiguration</c>
    /// dependencies (it is a pure helper); the URL is set once at boot
    /// with <see cref="Regex.Escape"/>-quoted so a URL with special
    /// characters scrubs cleanly.
    /// </summary>
    public static void SetUpdateFeedUrl(string? updateFeedUrl)
    {
        // A null or empty URL clears the pattern, turning feed-URL scrubbing off.
        lock (s_updateFeedUrlGate)
        {
            if (string.IsNullOrEmpty(updateFeedUrl))
            {
                s_updateFeedUrlRegex = null;
                return;
            }

            // Escaping makes dots and query characters match literally, so only the exact
            // configured URL is replaced.
            s_updateFeedUrlRegex = new Regex(Regex.Escape(updateFeedUrl), RegexOptions.Compiled);
        }
    }

    /// <summary>
    /// Mutates <paramref name="evt"/> in place — redacts correlators,
    /// JWT-shaped strings, and Windows user-directory paths from every
    /// text-bearing field (<see cref="SentryEvent.Message"/>,
    /// <see cref="SentryEvent.Logger"/>, every exception's type / value /
    /// module, every frame's
    /// <see cref="SentryStackFrame.AbsolutePath"/> /
    /// <see cref="SentryStackFrame.FileName"/> /
    /// <see cref="SentryStackFrame.Module"/>, every
    /// <see cref="SentryEvent.Breadcrumbs"/> message + data value, every
    /// <see cref="SentryEvent.Extra"/> entry whose value is a string). Returns
    /// the event back (or <see langword="null"/> to drop it). An event with no
    /// message and no exception value left that still shows a user-directory
    /// path shape in a frame is dropped — per the design's honest-limit
    /// caveat.
    ///
    /// <para>
    /// Mutation, not a copy. <see cref="SentryEvent"/>'s
    /// <see cref="ICloneable.Clone"/> is a shallow memberwise copy that aliases
    /// nested objects back to the source — writing through the clone's
    /// nested references would mutate the source anyway.
    /// </para>
    /// </summary>
    public static SentryEvent? Scrub(SentryEvent evt, SentryHint hint)
    {
        ArgumentNullException.ThrowIfNull(evt);

        if (evt.Message is { } message)
        {
            message.Message = ScrubString(message.Message);
            message.Formatted = ScrubString(message.Formatted);
        }

        evt.Logger = ScrubString(evt.Logger);

        // Exception type / value / module name frame source paths too — a
        // [File.cs] / [ParseFailed: …named C:\Users\<name>\…] shape leaks
        // identity just as easily as a message body.
        foreach (var exception in evt.SentryExceptions ?? [])
        {
            // Scrubbed exception fields fall back to an empty string rather than null when the
            // input was null.
            exception.Type = ScrubString(exception.Type) ?? string.Empty;
            exception.Value = ScrubString(exception.Value) ?? string.Empty;
            exception.Module = ScrubString(exception.Module) ?? string.Empty;

            var frames = exception.Stacktrace?.Frames;
            if (frames is null)
            {
                continue;
            }

            foreach (var frame in frames)
            {
                frame.AbsolutePath = ScrubString(frame.AbsolutePath);
                frame.FileName = ScrubString(frame.FileName);
                frame.Module = ScrubString(frame.Module);
            }
        }

        ScrubBreadcrumbsInPlace(evt);

        // Extra is a loose-typed dictionary by contract (values are
        // object?); the scrubber owns the string-only entries and leaves
        // the rest untouched.
        if (evt.Extra is { Count: > 0 } extra)
        {
            // Keys are collected first because SetExtra writes into the dictionary being
            // enumerated.
            var stringKeys = new List<string>();
            foreach (var pair in extra)
            {
                if (pair.Value is string)
                {
                    stringKeys.Add(pair.Key);
                }
            }

            foreach (var key in stringKeys)
            {
                evt.SetExtra(key, ScrubString((string?)extra[key]));
            }
        }

        // The drop check runs after every rewrite, so it judges what would actually be sent.
        if (IsMalformedAfterScrub(evt))
        {
            return null;
        }

        return evt;
    }

    private static void ScrubBreadcrumbsInPlace(SentryEvent evt)
    {
        var breadcrumbs = evt.Breadcrumbs;
        // With nothing to scrub the list is not examined further.
        if (breadcrumbs.Count == 0)
        {
            return;
        }

        // Breadcrumbs is a List<Breadcrumb> in practice; the SDK API hands
        // the strongly-typed return as IReadOnlyCollection<T>, but every
        // builder path constructs the backing as a mutable list. A
        // non-list shape is left untouched.
        if (breadcrumbs is not System.Collections.Generic.List<Breadcrumb> list)
        {
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var crumb = list[i];
            var scrubbedMessage = ScrubString(crumb.Message);
            var scrubbedData = ScrubBreadcrumbData(crumb.Data);

            var messageChanged = !string.Equals(scrubbedMessage, crumb.Message, StringComparison.Ordinal);
            // ScrubBreadcrumbData returns the same instance when nothing changed, so reference
            // equality tells whether data was rewritten.
            var dataChanged = !ReferenceEquals(scrubbedData, crumb.Data);
            if (!(messageChanged || dataChanged))
            {
                continue;
            }

            // A changed breadcrumb is rebuilt in its slot, keeping its original timestamp.
            list[i] = WithTimestampOf(crumb, new Breadcrumb(
                scrubbedMessage ?? string.Empty,
                crumb.Type ?? string.Empty,
                scrubbedData,
                crumb.Category,
                crumb.Level));
        }
    }

    /// <summary>
    /// Breadcrumb's public constructor stamps the current time, so the rebuilt breadcrumb is read
    /// back from its JSON with the timestamp of the one it replaces.
    /// </summary>
    private static Breadcrumb WithTimestampOf(Breadcrumb original, Breadcrumb rebuilt)
    {
        var json = ToJsonObject(rebuilt);
        json["timestamp"] = ToJsonObject(original)["timestamp"]!.DeepClone();
        return Breadcrumb.FromJson(JsonSerializer.SerializeToElement(json));
    }

    private static JsonObject ToJsonObject(Breadcrumb crumb)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            crumb.WriteTo(writer, null);
        }
        return JsonNode.Parse(buffer.ToArray())!.AsObject();
    }

    private static System.Collections.Generic.IReadOnlyDictionary<string, string> ScrubBreadcrumbData(
        System.Collections.Generic.IReadOnlyDictionary<string, string>? data)
    {
        if (data is null || data.Count == 0)
        {
            // Null or empty input is returned as-is, so callers compare by reference.
            return data!;
        }

        System.Collections.Generic.Dictionary<string, string>? rewritten = null;
        foreach (var pair in data)
        {
            var scrubbedValue = ScrubString(pair.Value);
            if (string.Equals(scrubbedValue, pair.Value, StringComparison.Ordinal))
            {
                continue;
            }

            // Lazily allocate the rewritten map once we hit the first
            // changed value: every other entry copies verbatim.
            if (rewritten is null)
            {
                // Only the first changed value copies the whole map; later changes overwrite
                // entries in that copy.
                rewritten = new System.Collections.Generic.Dictionary<string, string>(
                    data.Count,
                    System.StringComparer.Ordinal);
                foreach (var copied in data)
                {
                    rewritten[copied.Key] = copied.Value;
                }
            }

            rewritten[pair.Key] = scrubbedValue ?? string.Empty;
        }

        // Returns the original instance when no value changed.
        return (System.Collections.Generic.IReadOnlyDictionary<string, string>?)rewritten ?? data;
    }

    internal static string? ScrubString(string? value)
    {
        // Null and empty strings skip the lock and all regex work.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Snapshot the configure-time literal under the same lock SetUpdateFeedUrl
        // uses to rebind the field, so a concurrent rebind can't hand this scrub a
        // half-torn read.
        Regex? updateFeedUrlRegex;
        lock (s_updateFeedUrlGate)
        {
            updateFeedUrlRegex = s_updateFeedUrlRegex;
        }

        var result = value;
        if (updateFeedUrlRegex is not null)
        {
            // The feed URL is replaced before the other patterns so a GUID or JWT inside it does
            // not break the literal match.
            result = updateFeedUrlRegex.Replace(result, UpdateFeedUrlReplacement);
        }

        result = JwtRegex.Replace(result, JwtReplacement);
        result = GuidRegex.Replace(result, GuidReplacement);
        // The user-path pattern runs last; its replacement keeps the path shape, so a scrubbed
        // frame still matches in ContainsPathShape.
        result = WindowsUserSegmentRegex.Replace(result, WindowsUserSegmentReplacement);
        return result;
    }

    // After scrub: an event that carries no message / exception value but still
    // names a user-directory path (e.g. an empty exception whose only frame is
    // `[C:\Users\<name>\…]`) is dropped, per the architecture spec's
    // honest-limit wording: "drop rather than send PII. Surface raw mode in
    // settings for support". Only a frame path with a WindowsUserSegmentRegex hit,
    // or one already scrubbed to WindowsUserSegmentReplacement, triggers the drop.
    private static bool IsMalformedAfterScrub(SentryEvent evt)
    {
        var hasMessage = !string.IsNullOrWhiteSpace(evt.Message?.Message)
            || !string.IsNullOrWhiteSpace(evt.Message?.Formatted);

        var hasExceptionValue = false;
        var hasUserPathFrame = false;
        foreach (var exception in evt.SentryExceptions ?? [])
        {
            if (!string.IsNullOrWhiteSpace(exception.Value))
            {
                hasExceptionValue = true;
            }

            var frames = exception.Stacktrace?.Frames;
            if (frames is null)
            {
                continue;
            }

            foreach (var frame in frames)
            {
                if (ContainsPathShape(frame.AbsolutePath) || ContainsPathShape(frame.FileName))
                {
                    hasUserPathFrame = true;
                }
            }
        }

        // Because replacements keep the Users shape, any frame that had a user path still counts
        // here even after scrubbing.
        return !hasMessage && !hasExceptionValue && hasUserPathFrame;
    }

    private static bool ContainsPathShape(string? candidate)
    {
        if (string.IsNullOrEmpty(candidate))
        {
            return false;
        }

        return WindowsUserSegmentRegex.IsMatch(candidate)
            || candidate.Contains(WindowsUserSegmentReplacement, StringComparison.Ordinal);
    }
}
