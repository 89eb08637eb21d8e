using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaBex.HookHelper;

/// <summary>
/// Envelope for a single hook event.
/// </summary>
public sealed record HookEvent
{
    /// <summary>
    /// Identifier that correlates this event.
    /// </summary>
    public required Guid Correlator { get; init; }

    /// <summary>
    /// Claude Code session id, if known.
    /// </summary>
    public string? ClaudeSessionId { get; init; }

    /// <summary>
    /// Canonical hook event ID.
    /// </summary>
    public required HookEventKind Event { get; init; }

    /// <summary>
    /// Time the helper recorded the event, which may differ from when the assistant raised it.
    /// </summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// Raw hook payload as a JsonElement.
    /// </summary>
    public required JsonElement Payload { get; init; }
}

[JsonSerializable(typeof(HookEvent))]
[JsonSourceGenerationOptions(WriteIndented = false)]
internal sealed partial class HookEventJsonContext : JsonSerializerContext
{
}

public static class HookEventNames
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other name, including an empty string, throws
    /// ArgumentOutOfRangeException rather than mapping to a default.
    /// </summary>
    public static HookEventKind Parse(string name) => name switch
    {
        "SessionStart" => HookEventKind.SessionStart,
        "UserPromptSubmit" => HookEventKind.UserPromptSubmit,
        "PreToolUse" => HookEventKind.PreToolUse,
        "PostToolUse" => HookEventKind.PostToolUse,
        "Notification" => HookEventKind.Notification,
        "Stop" => HookEventKind.Stop,
        "SubagentStop" => HookEventKind.SubagentStop,
        "PreCompact" => HookEventKind.PreCompact,
        "SessionEnd" => HookEventKind.SessionEnd,
        "PermissionRequest" => HookEventKind.PermissionRequest,
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "Unknown hook event name"),
    };

    /// <summary>
    /// Returns the enum member name, so it round-trips through Parse only while every enum member
    /// keeps the same spelling as its wire name.
    /// </summary>
    public static string ToWireString(HookEventKind kind) => kind.ToString();
}
