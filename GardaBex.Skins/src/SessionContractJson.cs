/*
 * Turns a session snapshot into a JSON string whose property names are fixed by attributes on the
 * records below. The nested context and permission-mode records become sub-objects of the main
 * session record. All serialization goes through one shared options object.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardaBex.Skins;

public static class SessionContractSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        // Do not escape Unicode in pass-through strings such as names and
        // working-directory paths.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = SessionContractJsonContext.Default,
    };

    /// <summary>
    /// No ignore condition is set, so null members such as Branch or Context are written as
    /// explicit JSON nulls rather than being left out.
    /// </summary>
    public static string Serialize(SessionContractV1 contract) =>
        JsonSerializer.Serialize(contract, Options);
}

/// <summary>
/// Properties are written in declaration order. The trailing parameters have defaults, so callers
/// can omit them and still get false, 0 or null in the output.
/// </summary>
public sealed record SessionContractV1(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("colorHue")] int ColorHue,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("statusChangedAt")] long StatusChangedAt,
    [property: JsonPropertyName("workingDirectory")] string WorkingDirectory,
    [property: JsonPropertyName("workingDirectoryDisplay")] string WorkingDirectoryDisplay,
    [property: JsonPropertyName("branch")] string? Branch,
    [property: JsonPropertyName("worktree")] string? Worktree,
    [property: JsonPropertyName("context")] SessionContractContext? Context,
    [property: JsonPropertyName("permissionMode")] SessionContractPermissionMode? PermissionMode,
    [property: JsonPropertyName("justCleared")] bool JustCleared,
    [property: JsonPropertyName("notifyOnFinish")] bool NotifyOnFinish,
    [property: JsonPropertyName("slotChord")] string SlotChord,
    [property: JsonPropertyName("branchReconciling")] bool BranchReconciling = false,
    [property: JsonPropertyName("branchLookupFailed")] bool BranchLookupFailed = false,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("effort")] string? Effort = null,
    [property: JsonPropertyName("accentColor")] string? AccentColor = null,
    [property: JsonPropertyName("backgroundTaskCount")] int BackgroundTaskCount = 0,
    [property: JsonPropertyName("unseen")] bool Unseen = false);

/// <summary>
/// Percent is written as a JSON number, so 42.5 stays 42.5 and is not rounded to an integer.
/// </summary>
public sealed record SessionContractContext(
    [property: JsonPropertyName("percent")] double Percent,
    [property: JsonPropertyName("isStale")] bool IsStale,
    [property: JsonPropertyName("label")] string? Label);

public sealed record SessionContractPermissionMode(
    [property: JsonPropertyName("glyph")] string Glyph,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("severity")] string Severity);

/// <summary>
/// Duration is nullable, so a clip can be described by its file alone.
/// </summary>
public sealed record AnimationClip(string File, int? Duration);
