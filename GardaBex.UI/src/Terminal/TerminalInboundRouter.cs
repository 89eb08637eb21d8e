using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace GardaBex.UI.Terminal;

/// <summary>
/// Classifies and validates host-bound bridge messages before they reach their
/// handlers. GardaBex's local admin WebView2 is a trusted first party, but its
/// renderer bundle still travels from a writable maintainer repo, so the page is
/// not taken at its word: sessionId arrives as raw token text, and clipboard
/// content as raw text of any size.
///
/// Nothing in this file touches a COM activation, so the logic can be unit-tested
/// apart from the WebView2 host.
/// </summary>
internal static class TerminalInboundRouter
{
    /// <summary>
    /// Largest clipboard payload accepted from the page, in characters. A tab export
    /// tops out around 50,000 characters (the monitor's 10,000-line buffer plus the
    /// 30,000-character Claude Code transcript) and rides DataPackage fine. 1 MiB
    /// leaves headroom and still blocks an OOM by a compromised page.
    /// </summary>
    public const int MaxClipboardChars = 1_048_576;

    public static void RouteCollapseOnSubmit(JsonElement root, Action<Guid>? callback, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // A missing callback means no subscriber, so the message is dropped before it is even
        // parsed.
        if (callback is null)
            return;

        if (!TryReadSessionId(root, out var sessionId))
        {
            logger.Debug("collapseOnSubmit message missing or has malformed sessionId; ignored.");
            return;
        }

        callback(sessionId);
    }

    public static void RouteClipboardWrite(
        JsonElement root,
        Action<string> writeClipboard,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(writeClipboard);
        ArgumentNullException.ThrowIfNull(logger);

        // A non-object payload would make TryGetProperty throw InvalidOperationException,
        // which escapes the JS message handler as an unobserved task exception.
        if (root.ValueKind != JsonValueKind.Object)
            return;

        // Only a JSON string is accepted; a number, object or null under "text" is ignored and
        // logged.
        if (!root.TryGetProperty("text", out var textEl) || textEl.ValueKind != JsonValueKind.String)
        {
            logger.Debug("clipboard-write message missing 'text'; ignored.");
            return;
        }

        var text = textEl.GetString();
        // Empty text is dropped silently so the clipboard is never cleared by an empty write.
        if (string.IsNullOrEmpty(text))
            return;

        // Length is in UTF-16 characters, so the 1,048,576 limit is about 2 MiB of string data.
        if (text.Length > MaxClipboardChars)
        {
            logger.Debug(
                "clipboard-write payload of {Length} chars exceeds {Max}; dropped.",
                text.Length,
                MaxClipboardChars);
            return;
        }

        writeClipboard(text);
    }

    /// <summary>
    /// Rejects non-objects, a missing or non-string sessionId, and unparseable text; sessionId is
    /// Guid.Empty whenever it returns false.
    /// </summary>
    public static bool TryReadSessionId(JsonElement root, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        if (root.ValueKind != JsonValueKind.Object)
            return false;

        if (!root.TryGetProperty("sessionId", out var sessionIdEl))
            return false;

        if (sessionIdEl.ValueKind != JsonValueKind.String)
            return false;

        var token = sessionIdEl.GetString();
        // Guid.TryParse accepts several Guid layouts, such as with or without braces and hyphens.
        return !string.IsNullOrEmpty(token) && Guid.TryParse(token, out sessionId);
    }
}
