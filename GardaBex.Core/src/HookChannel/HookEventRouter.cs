using System.Text;
using System.Text.Json;
using GardaBex.HookHelper;
using Serilog;

namespace GardaBex.Core.HookChannel;

/// <summary>
/// Maps decoded hook events onto <see cref="SessionStatus"/> values and logs
/// one observability line per event.
/// </summary>
/// <remarks>
/// Mapping:
/// <list type="number">
///   <item><term>SessionStart</term><description><see cref="SessionStatus.Waiting"/></description></item>
///   <item><term>UserPromptSubmit</term><description><see cref="SessionStatus.Working"/></description></item>
///   <item><term>PreToolUse</term><description><see cref="SessionStatus.Working"/></description></item>
///   <item><term>PostToolUse</term><description><see cref="SessionStatus.Working"/></description></item>
///   <item><term>Notification(idle_prompt)</term><description><see cref="SessionStatus.Waiting"/></description></item>
///   <item><term>Notification(other)</term><description>null — observability only</description></item>
///   <item><term>PermissionRequest</term><description><see cref="SessionStatus.WaitingForPermission"/></description></item>
///   <item><term>Stop</term><description><see cref="SessionStatus.Waiting"/></description></item>
///   <item><term>SessionEnd</term><description>soft-end or <see cref="SessionStatus.Stopped"/></description></item>
///   <item><term>PreCompact</term><description>null — observability only</description></item>
///   <item><term>SubagentStop</term><description>null — observability only</description></item>
/// </list>
/// </remarks>
public sealed class HookEventRouter
{
    private readonly ILogger _logger;

    /// <summary>
    /// Tool name for the <c>Agent</c> tool, inspected for the
    /// run-in-background flag in addition to the <c>Task*</c> family.
    /// </summary>
    private const string AgentToolName = "Agent";

    /// <summary>
    /// Tool name for stopping a background task; treated as an unkeyed
    /// background close.
    /// </summary>
    private const string TaskStopToolName = "TaskStop";

    /// <summary>
    /// Builds a router. <paramref name="logger"/> must not be null.
    /// </summary>
    /// <param name="logger">Logger receiving the per-event observability lines.</param>
    public HookEventRouter(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Maps a decoded hook event onto a <see cref="SessionStatus"/>.
    /// Returns <c>null</c> for events whose status effect is none.
    /// </summary>
    /// <remarks>
    /// A <c>SessionEnd</c> whose <c>reason</c> is a soft-end value maps to
    /// <c>null</c>; any other <c>SessionEnd</c> maps to Stopped.
    /// </remarks>
    public SessionStatus? MapToStatus(HookEvent evt)
    {
        // SessionEnd is the only kind whose mapping depends on the payload; a soft-end reason
        // leaves the current status untouched instead of stopping the session.
        switch (evt.Event)
        {
            case HookEventKind.SessionStart:
                return SessionStatus.Waiting;
            case HookEventKind.UserPromptSubmit:
            case HookEventKind.PreToolUse:
            case HookEventKind.PostToolUse:
                return SessionStatus.Working;
            case HookEventKind.Notification:
                if (IsIdlePromptNotification(evt))
                {
                    return SessionStatus.Waiting;
                }

                // Notifications other than idle_prompt return null, so the current status stays as
                // it was.
                return null;
            case HookEventKind.PermissionRequest:
                return SessionStatus.WaitingForPermission;
            case HookEventKind.Stop:
                return SessionStatus.Waiting;
            case HookEventKind.SessionEnd:
                // Soft-end reasons "clear" and "compact" are matched exactly and case-sensitively;
                // any other reason, a missing reason or a non-string reason falls through to
                // Stopped.
                if (IsSoftEndReason(evt))
                {
                    return null;
                }

                return SessionStatus.Stopped;
            case HookEventKind.PreCompact:
            case HookEventKind.SubagentStop:
                return null;
            // Event kinds not listed here return null, so they change no status.
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns <c>true</c> when the Notification payload's
    /// <c>notification_type</c> field is the string <c>"idle_prompt"</c>.
    /// </summary>
    public static bool IsIdlePromptNotification(HookEvent evt)
    {
        if (evt.Event != HookEventKind.Notification)
        {
            return false;
        }

        // Every payload reader checks for a JSON object first, because TryGetProperty throws on
        // any other value kind, including an undefined default element.
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!evt.Payload.TryGetProperty("notification_type", out JsonElement ntype))
        {
            return false;
        }

        if (ntype.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        return ntype.GetString() == "idle_prompt";
    }

    /// <summary>
    /// Returns <c>true</c> when the event is a <see cref="HookEventKind.SessionEnd"/>
    /// whose <c>reason</c> field value falls in the soft-end set
    /// <c>{"clear", "compact"}</c>.
    /// </summary>
    public static bool IsSoftEndReason(HookEvent evt)
    {
        if (evt.Event != HookEventKind.SessionEnd)
        {
            return false;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!evt.Payload.TryGetProperty("reason", out JsonElement reason))
        {
            return false;
        }

        if (reason.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? reasonValue = reason.GetString();
        return reasonValue == "clear" || reasonValue == "compact";
    }

    /// <summary>
    /// Extracts the <c>tool_use_id</c> string field from the event payload.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the field is absent, non-string or empty.
    /// </remarks>
    public static string? TryGetToolUseId(HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!evt.Payload.TryGetProperty("tool_use_id", out JsonElement element))
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? value = element.GetString();
        // An empty string is treated like an absent id, so callers never get "" back as a key.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Extracts the <c>agent_id</c> string field from a
    /// <see cref="HookEventKind.PreToolUse"/> or
    /// <see cref="HookEventKind.PostToolUse"/> payload.
    /// </summary>
    /// <remarks>
    /// The field is absent on events from the lead session, so absent and
    /// non-string mean "lead session". Returns <c>null</c> when the field is
    /// absent, non-string, or empty.
    /// </remarks>
    public static string? TryGetOriginAgentId(HookEvent evt)
    {
        // Only tool events can carry an originating agent id; for any other kind the event counts
        // as coming from the lead session.
        switch (evt.Event)
        {
            case HookEventKind.PreToolUse:
            case HookEventKind.PostToolUse:
                break;
            default:
                return null;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!evt.Payload.TryGetProperty("agent_id", out JsonElement element))
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? value = element.GetString();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="toolName"/> is a Task-family
    /// launch primitive (e.g. <c>TaskCreate</c>).
    /// </summary>
    /// <remarks>
    /// Prefix-match on <c>Task</c> with a <c>Create</c> infix, compared
    /// ordinally: tool names are ASCII identifiers.
    /// </remarks>
    private static bool IsTaskLaunchToolName(string toolName)
    {
        // A JSON null never reaches this method because the caller checks for a string kind first;
        // this check only guards direct calls.
        if (toolName is null)
        {
            return false;
        }

        // For example, "TaskCreate" and "TaskBatchCreate" match, while "Task" and "taskCreate" do
        // not.
        return toolName.StartsWith("Task", StringComparison.Ordinal)
            && toolName.Contains("Create", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="evt"/> is a background-task
    /// launch by either detection path:
    /// </summary>
    /// <remarks>
    /// <list type="number">
    ///   <item>Task-family launch primitive — any tool name starting
    ///       with <c>Task</c> and containing <c>Create</c>; no
    ///       <c>tool_input.run_in_background</c> check.</item>
    ///   <item><c>Agent</c> tool carrying
    ///       <c>tool_input.run_in_background: true</c>.</item>
    /// </list>
    /// Only <see cref="HookEventKind.PostToolUse"/> events qualify.
    /// </remarks>
    public static bool IsBackgroundAgentLaunch(HookEvent evt)
    {
        if (evt.Event != HookEventKind.PostToolUse)
        {
            return false;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!evt.Payload.TryGetProperty("tool_name", out JsonElement toolNameElement)
            || toolNameElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? toolName = toolNameElement.GetString();
        // The tool name cannot be null here, because the element was already checked to be a JSON
        // string.
        if (IsTaskLaunchToolName(toolName!))
        {
            return true;
        }

        if (string.Equals(toolName, AgentToolName, StringComparison.Ordinal))
        {
            // An Agent call whose tool_input is missing or not an object counts as a foreground
            // launch, not a background one.
            if (evt.Payload.TryGetProperty("tool_input", out JsonElement toolInput)
                && toolInput.ValueKind == JsonValueKind.Object)
            {
                return IsTruthy(toolInput, "run_in_background");
            }
        }

        return false;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="evt"/> is an unkeyed
    /// background close: either a <see cref="HookEventKind.UserPromptSubmit"/>
    /// carrying the <c>&lt;task-notification&gt;</c> marker or a
    /// <see cref="HookEventKind.PostToolUse"/> for the <c>TaskStop</c> tool.
    /// Neither carries a per-launch identifier.
    /// </summary>
    public static bool IsUnkeyedBackgroundClose(HookEvent evt)
    {
        if (IsTaskNotificationPrompt(evt))
        {
            return true;
        }

        // TaskStop is recognised by its tool name alone; its payload holds no id linking it to a
        // particular launch.
        if (evt.Event == HookEventKind.PostToolUse && evt.Payload.ValueKind == JsonValueKind.Object)
        {
            if (evt.Payload.TryGetProperty("tool_name", out JsonElement element)
                && element.ValueKind == JsonValueKind.String
                && string.Equals(element.GetString(), TaskStopToolName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="evt"/> is a foreground
    /// <c>Agent</c> dispatch — <see cref="HookEventKind.PostToolUse"/> with
    /// tool name <c>Agent</c> and <c>tool_input.run_in_background</c>
    /// missing or not truthy.
    /// </summary>
    public static bool IsForegroundAgentLaunch(HookEvent evt)
    {
        if (evt.Event != HookEventKind.PostToolUse)
        {
            return false;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!evt.Payload.TryGetProperty("tool_name", out JsonElement toolNameElement)
            || toolNameElement.ValueKind != JsonValueKind.String
            || !string.Equals(toolNameElement.GetString(), AgentToolName, StringComparison.Ordinal))
        {
            return false;
        }

        // This is the exact complement of the Agent branch in IsBackgroundAgentLaunch, so each
        // Agent PostToolUse is classed either foreground or background, never both.
        if (evt.Payload.TryGetProperty("tool_input", out JsonElement toolInput)
            && toolInput.ValueKind == JsonValueKind.Object
            && IsTruthy(toolInput, "run_in_background"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Extracts the spawned agent's id from the tool response payload. The
    /// field is read from <c>tool_response.agentId</c>,
    /// <c>tool_response.agent_id</c>, <c>tool_output.agentId</c>, or
    /// <c>tool_output.agent_id</c>, tried in that order. Returns <c>null</c>
    /// when no shape carries a non-empty string.
    /// </summary>
    public static string? TryGetSpawnedAgentId(HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string[] responseFieldNames = new[] { "tool_response", "tool_output" };
        string[] agentIdFieldNames = new[] { "agentId", "agent_id" };

        // The order is a priority: tool_response is searched before tool_output, and agentId
        // before agent_id. The first non-empty string found wins.
        foreach (string responseFieldName in responseFieldNames)
        {
            if (!evt.Payload.TryGetProperty(responseFieldName, out JsonElement response))
            {
                continue;
            }

            if (response.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (string agentIdFieldName in agentIdFieldNames)
            {
                if (!response.TryGetProperty(agentIdFieldName, out JsonElement element))
                {
                    continue;
                }

                if (element.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                string? value = element.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts the <c>id</c> strings of entries in the payload's
    /// <c>background_tasks</c> array whose <c>type</c> is <c>"subagent"</c>
    /// and whose <c>status</c> is <c>"running"</c> or absent.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the field is missing or non-array; returns
    /// an empty list when no running subagent entry remains.
    /// </remarks>
    public static IReadOnlyList<string>? TryGetBackgroundTasksSnapshot(HookEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!evt.Payload.TryGetProperty("background_tasks", out JsonElement tasksElement)
            || tasksElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<string> runningAgentIds = new();
        foreach (JsonElement taskElement in tasksElement.EnumerateArray())
        {
            if (taskElement.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!taskElement.TryGetProperty("type", out JsonElement typeElement)
                || typeElement.ValueKind != JsonValueKind.String
                || !string.Equals(
                    typeElement.GetString(),
                    "subagent",
                    StringComparison.Ordinal))
            {
                continue;
            }

            // An entry without a status, or with a non-string status, is counted as running; only
            // a string status other than "running" excludes it.
            if (taskElement.TryGetProperty("status", out JsonElement statusElement)
                && statusElement.ValueKind == JsonValueKind.String
                && !string.Equals(
                    statusElement.GetString(),
                    "running",
                    StringComparison.Ordinal))
            {
                continue;
            }

            if (taskElement.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.String)
            {
                string? id = idElement.GetString();
                // Entries without an id, or with an empty id, are dropped, so the list can be
                // empty even when the array is not.
                if (!string.IsNullOrEmpty(id))
                {
                    runningAgentIds.Add(id);
                }
            }
        }

        // Returns an empty list, not null, for an array with no running subagent; null means the
        // field was missing, so callers can tell the two apart.
        return runningAgentIds;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="evt"/> is a
    /// <see cref="HookEventKind.UserPromptSubmit"/> whose
    /// <c>prompt</c> field contains the
    /// <c>&lt;task-notification&gt;</c> marker.
    /// </summary>
    /// <remarks>
    /// Substring match with <c>StringComparison.Ordinal</c>: the marker is
    /// ASCII and case-exact.
    /// </remarks>
    public static bool IsTaskNotificationPrompt(HookEvent evt)
    {
        if (evt.Event != HookEventKind.UserPromptSubmit)
        {
            return false;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!evt.Payload.TryGetProperty("prompt", out JsonElement promptElement))
        {
            return false;
        }

        if (promptElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? value = promptElement.GetString();
        // Marker match is a substring check, so a prompt that merely quotes the tag also counts.
        return value is not null
            && value.Contains("<task-notification>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Extracts the non-empty <c>agent_id</c> of a
    /// <see cref="HookEventKind.SubagentStop"/> event, identifying the
    /// exiting subagent; <c>null</c> otherwise.
    /// </summary>
    public static string? TryGetSubagentStopAgentId(HookEvent evt)
    {
        if (evt.Event != HookEventKind.SubagentStop)
        {
            return null;
        }

        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!evt.Payload.TryGetProperty("agent_id", out JsonElement element))
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? value = element.GetString();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Predicate: returns <c>true</c> for a JSON true literal, the
    /// case-insensitive <c>"true"</c> string, or a non-zero number.
    /// A missing field returns <c>false</c>.
    /// </summary>
    private static bool IsTruthy(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out JsonElement element))
        {
            return false;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.String:
                // For example, "TRUE" and "True" count as true, while "1", "yes" and " true" do
                // not.
                return string.Equals(element.GetString(), "true", StringComparison.OrdinalIgnoreCase);
            case JsonValueKind.Number:
                // Both 1 and 0.5 count as true; only 0 and -0 count as false. A number that
                // doesn't fit a double also counts as false.
                return element.TryGetDouble(out double value) && value != 0d;
            default:
                return false;
        }
    }

    /// <summary>
    /// Records a per-event observability line at Information level: event
    /// kind, correlator, Claude session ID, plus the per-event fields.
    /// </summary>
    public void LogEvent(HookEvent evt)
    {
        string fields = BuildEventFields(evt);
        _logger.Information(
            "Hook event {Event} correlator={Correlator} sessionId={ClaudeSessionId} {Fields}",
            evt.Event,
            evt.Correlator,
            evt.ClaudeSessionId,
            fields);
    }

    /// <summary>
    /// Builds the per-event <c>Fields</c> suffix appended to every <c>Hook
    /// event</c> observability log line. Pulls selected fields from the
    /// decoded payload — never the raw payload body.
    /// </summary>
    /// <remarks>
    /// Field-by-field summary per event kind:
    /// <list type="bullet">
    ///   <item><c>SessionStart</c> — <c>source</c>.</item>
    ///   <item><c>UserPromptSubmit</c> — the prompt body is excluded; a
    ///     <c>taskNotification=true</c> token is appended when the prompt
    ///     carries the <c>&lt;task-notification&gt;</c> marker.</item>
    ///   <item><c>PreToolUse</c> / <c>PostToolUse</c> — <c>tool_name</c>
    ///     and <c>tool_use_id</c>; for background launches a
    ///     <c>bgLaunch=&lt;toolName&gt;</c> token and, when
    ///     <c>run_in_background</c> is truthy, a <c>runInBackground=true</c>
    ///     token; a <c>spawnedAgentId=&lt;id&gt;</c> token when the response
    ///     payload carries one.</item>
    ///   <item><c>PermissionRequest</c> — <c>tool_name</c> and
    ///     <c>tool_use_id</c>.</item>
    ///   <item><c>Stop</c> — the <c>backgroundTasks=[id:status,…]</c>
    ///     token.</item>
    ///   <item><c>Notification</c> — <c>notification_type</c>.</item>
    ///   <item><c>SubagentStop</c> — <c>agent_id</c>, <c>agent_type</c>
    ///     and the <c>backgroundTasks=[...]</c> token.</item>
    ///   <item><c>SessionEnd</c> — <c>reason</c>.</item>
    ///   <item>Other event kinds — no fields (empty string).</item>
    /// </list>
    /// </remarks>
    private static string BuildEventFields(HookEvent evt)
    {
        StringBuilder sb = new();
        JsonElement payload = evt.Payload;
        // A non-object payload gives an empty suffix, so the log line ends right after the session
        // id.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        switch (evt.Event)
        {
            case HookEventKind.SessionStart:
                AppendField(sb, payload, "source");
                break;
            case HookEventKind.UserPromptSubmit:
                // Only the presence of the marker is emitted, never the prompt body.
                if (IsTaskNotificationPrompt(evt))
                {
                    AppendToken(sb, "taskNotification", "true");
                }
                break;
            case HookEventKind.PreToolUse:
            case HookEventKind.PostToolUse:
                AppendField(sb, payload, "tool_name");
                AppendField(sb, payload, "tool_use_id");
                // For background launches only discriminator tokens are
                // emitted, never the tool_input body.
                if (IsBackgroundAgentLaunch(evt))
                {
                    string? bgLaunchToolName = null;
                    // IsBackgroundAgentLaunch has already confirmed tool_name is a string; it is
                    // read again here only to build the token value.
                    if (payload.TryGetProperty("tool_name", out JsonElement nameElement)
                        && nameElement.ValueKind == JsonValueKind.String)
                    {
                        bgLaunchToolName = nameElement.GetString();
                        if (bgLaunchToolName is not null && bgLaunchToolName.Length > 0)
                        {
                            AppendToken(sb, "bgLaunch", bgLaunchToolName);
                        }
                    }

                    // The runInBackground token appears only for Agent launches; Task-family
                    // launches are matched by name, and their run_in_background flag is shown only
                    // if it is truthy.
                    if (payload.TryGetProperty("tool_input", out JsonElement bgLaunchInput)
                        && bgLaunchInput.ValueKind == JsonValueKind.Object
                        && IsTruthy(bgLaunchInput, "run_in_background"))
                    {
                        AppendToken(sb, "runInBackground", "true");
                    }
                }

                // Only the identifier string of the response payload is emitted.
                string? spawnedAgentId = TryGetSpawnedAgentId(evt);
                if (spawnedAgentId is not null)
                {
                    AppendToken(sb, "spawnedAgentId", spawnedAgentId);
                }
                break;
            case HookEventKind.PermissionRequest:
                AppendField(sb, payload, "tool_name");
                AppendField(sb, payload, "tool_use_id");
                break;
            case HookEventKind.Stop:
                AppendBackgroundTasksSnapshot(sb, payload);
                break;
            case HookEventKind.Notification:
                // Distinguishes idle_prompt from other notification kinds.
                AppendField(sb, payload, "notification_type");
                break;
            case HookEventKind.SubagentStop:
                AppendField(sb, payload, "agent_id");
                // The agent definition name — a discriminator, not user content.
                AppendField(sb, payload, "agent_type");
                AppendBackgroundTasksSnapshot(sb, payload);
                break;
            case HookEventKind.SessionEnd:
                AppendField(sb, payload, "reason");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Appends a <c>name=value</c> observability field to a per-event
    /// fields buffer when the property is present in the decoded payload;
    /// no-op when absent. Fields are separated by a single space.
    /// </summary>
    private static void AppendField(StringBuilder sb, JsonElement payload, string field)
    {
        if (payload.TryGetProperty(field, out JsonElement value))
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            // A JsonElement is written in its raw JSON form, so string values keep their quotes,
            // for example tool_name="Bash".
            sb.Append(field).Append('=').Append(value);
        }
    }

    /// <summary>
    /// Appends a <c>name=value</c> observability token where the value is a
    /// caller-supplied string. Separator matches <see cref="AppendField"/>.
    /// </summary>
    private static void AppendToken(StringBuilder sb, string name, string value)
    {
        if (sb.Length > 0)
        {
            sb.Append(' ');
        }

        sb.Append(name).Append('=').Append(value);
    }

    /// <summary>
    /// Appends a <c>backgroundTasks=[id:status,...]</c> observability token
    /// derived from a payload's <c>background_tasks</c> array.
    /// <para>
    /// Only <c>id</c> and <c>status</c> are forwarded; a missing or
    /// non-string value renders as <c>?</c>. An empty array renders as
    /// <c>backgroundTasks=[]</c> so it is distinguishable from an absent
    /// field, which emits nothing.
    /// </para>
    /// </summary>
    private static void AppendBackgroundTasksSnapshot(StringBuilder sb, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!payload.TryGetProperty("background_tasks", out JsonElement tasksElement))
        {
            return;
        }

        if (tasksElement.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        StringBuilder pairBuilder = new();
        foreach (JsonElement taskElement in tasksElement.EnumerateArray())
        {
            if (taskElement.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A JSON null id or status is not a string kind, so it also renders as "?".
            string? id = taskElement.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString() ?? "?"
                : "?";
            string? status = taskElement.TryGetProperty("status", out JsonElement statusElement)
                && statusElement.ValueKind == JsonValueKind.String
                ? statusElement.GetString() ?? "?"
                : "?";

            if (pairBuilder.Length > 0)
            {
                pairBuilder.Append(',');
            }

            pairBuilder.Append(id).Append(':').Append(status);
        }

        // Example: two tasks give backgroundTasks=[a:running,b:?]; an empty array gives
        // backgroundTasks=[].
        AppendToken(sb, "backgroundTasks", "[" + pairBuilder + "]");
    }
}
