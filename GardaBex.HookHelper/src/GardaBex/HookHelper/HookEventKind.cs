namespace GardaBex.HookHelper;

/// <summary>
/// Stable enum of event names the hook helper supports.
/// </summary>
public enum HookEventKind
{
    /// <summary>
    /// The numeric values are explicit, so existing members keep their numbers when new kinds are
    /// added.
    /// </summary>
    SessionStart = 0,
    UserPromptSubmit = 1,
    PreToolUse = 2,
    PostToolUse = 3,
    Notification = 4,
    Stop = 5,
    SubagentStop = 6,
    PreCompact = 7,
    SessionEnd = 8,
    PermissionRequest = 9
}
