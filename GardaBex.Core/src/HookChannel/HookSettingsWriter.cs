using System.Text;
using System.Text.Json;
using GardaBex.Persistence;
using Serilog;

namespace GardaBex.Core.HookChannel;

/// <summary>
/// Writes a per-spawn <c>claude-settings.json</c> file declaring
/// GardaBex hook entries for the session-lifecycle event set, each
/// routing to the same helper executable with <c>--pipe …</c>. Each entry
/// carries its own <c>--event Name</c> value. The file lives under
/// <c>{sessionsRoot}\{Correlator}\claude-settings.json</c>; hook command
/// strings use forward slashes.
/// </summary>
/// <remarks>
/// Writes go to a tmp file first and are renamed into place via the
/// injected <see cref="IFileSystem"/> so readers never observe a
/// half-written file.
/// </remarks>
public class HookSettingsWriter
{
    private readonly IFileSystem _fileSystem;
    private readonly ILogger _logger;

    /// <summary>
    /// Constructs a writer bound to the supplied <see cref="IFileSystem"/> and
    /// <see cref="ILogger"/>. Neither argument may be null.
    /// </summary>
    public HookSettingsWriter(IFileSystem fileSystem, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(logger);
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// Writes the per-spawn hook-settings file and returns its
    /// forward-slash-normalized absolute path. Overwrites any existing file
    /// for the same correlator. The file is written to
    /// <c>{sessionsRoot}/{correlator}/claude-settings.json</c>.
    /// </summary>
    /// <param name="correlator">Per-spawn correlator GUID. Determines the parent directory.</param>
    /// <param name="sessionsRoot">Root directory holding the per-session directories.</param>
    /// <param name="helperExePath">
    /// Absolute path to the hook helper executable.
    /// </param>
    /// <param name="ct">
    /// Cancellation, passed to the asynchronous tmp-file write.
    /// </param>
    /// <returns>
    /// The forward-slash-normalized absolute path to the written file.
    /// </returns>
    public virtual async Task<string> WriteAsync(
        Guid correlator,
        string sessionsRoot,
        string helperExePath,
        CancellationToken ct)
    {
        // The Guid uses its default "D" format, so the directory name looks like 8-4-4-4-12 hex
        // digits.
        string sessionDir = Path.Combine(sessionsRoot, correlator.ToString());
        // The session directory must exist before the tmp file is written into it.
        _fileSystem.CreateDirectory(sessionDir);

        // Hook `command` strings are shell-parsed, so the helper path is
        // normalized to forward slashes.
        string helperFwd = helperExePath.Replace('\\', '/');
        // The pipe argument is "gardabex-" followed by the correlator, so every hook of this
        // spawn reaches the same per-session pipe.
        string correlatorArg = $"gardabex-{correlator}";

        Dictionary<string, object?> payload = new()
        {
            // Lifecycle events
            ["SessionStart"] = BuildHooks(helperFwd, correlatorArg, "SessionStart", matcher: "startup"),
            ["UserPromptSubmit"] = BuildHooks(helperFwd, correlatorArg, "UserPromptSubmit"),
            ["PreToolUse"] = BuildHooks(helperFwd, correlatorArg, "PreToolUse", matcher: "*"),
            ["PostToolUse"] = BuildHooks(helperFwd, correlatorArg, "PostToolUse", matcher: "*"),
            ["Notification"] = BuildHooks(helperFwd, correlatorArg, "Notification"),
            ["Stop"] = BuildHooks(helperFwd, correlatorArg, "Stop"),
            ["SubagentStop"] = BuildHooks(helperFwd, correlatorArg, "SubagentStop"),
            ["PreCompact"] = BuildHooks(helperFwd, correlatorArg, "PreCompact"),
            ["SessionEnd"] = BuildHooks(helperFwd, correlatorArg, "SessionEnd"),

            // PermissionRequest
            ["PermissionRequest"] = BuildHooks(helperFwd, correlatorArg, "PermissionRequest", matcher: "*"),
        };

        string json = JsonSerializer.Serialize(new { hooks = payload }, new JsonSerializerOptions { WriteIndented = true });
        // UTF-8 without BOM.
        byte[] bytes = Encoding.UTF8.GetBytes(json);

        // Tmp-then-move write so the final file appears in one rename —
        // observers see either the old file or the new one, never a partial.
        string settingsPath = Path.Combine(sessionDir, "claude-settings.json");
        // The tmp file sits in the same directory as the target, so the move is a rename within
        // one volume.
        string tmpPath = settingsPath + ".tmp";
        await _fileSystem.WriteAllBytesAsync(tmpPath, bytes, ct).ConfigureAwait(false);
        // overwrite: true replaces a settings file left by an earlier write for the same
        // correlator.
        _fileSystem.Move(tmpPath, settingsPath, overwrite: true);

        _logger.Debug("HookSettingsWriter: wrote {Path}", settingsPath);
        return settingsPath.Replace('\\', '/');
    }

    private static object?[] BuildHooks(string helperFwd, string pipe, string eventName, string? matcher = null)
    {
        // The helper path is wrapped in double quotes, so a path containing spaces stays a single
        // shell word.
        string command = $"\"{helperFwd}\" --pipe {pipe} --event {eventName}";
        Dictionary<string, string> handler = new() { ["type"] = "command", ["command"] = command };

        // Only events given a matcher carry the "matcher" key; the rest serialize as a bare hooks
        // record.
        if (matcher is not null)
        {
            // Shape A: entries WITH matcher — array contains one
            // matcher record carrying a hooks array.
            Dictionary<string, object?> record = new()
            {
                ["matcher"] = matcher,
                ["hooks"] = new[] { handler },
            };
            return new object?[] { record };
        }

        // Shape B: entries WITHOUT matcher — array contains one record
        // carrying only the hooks array.
        Dictionary<string, object?> bareRecord = new()
        {
            ["hooks"] = new[] { handler },
        };
        return new object?[] { bareRecord };
    }
}
