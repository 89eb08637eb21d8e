// A stand-in for the Claude Code CLI, used to run sessions on Linux in tests. It has no model.
// It takes the arguments the board spawns claude.exe with (--settings <file> [--resume <id>]
// [--dangerously-skip-permissions] [--model <m>] [--effort <e>]), runs the hooks of the settings
// file as Claude Code does (through the shell, event JSON on stdin) and answers each prompt line by
// echoing it: SessionStart when it starts, UserPromptSubmit and then Stop for each line typed at
// its prompt, SessionEnd when it exits (/exit, end of input or Ctrl+C).
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// On Linux the PTY factory passes everything after the executable as one argument, so a single
// argument is split again here, with double quotes grouping as the spawner writes them.
var argv = args.Length == 1 ? Split(args[0]) : args.ToList();
string? Arg(string name)
{
    int i = argv.IndexOf(name);
    return i >= 0 && i + 1 < argv.Count ? argv[i + 1] : null;
}

string? settingsPath = Arg("--settings");
string? resumeId = Arg("--resume");
// A resumed conversation keeps its id; a new one gets a fresh id.
string sessionId = resumeId ?? Guid.NewGuid().ToString();
JsonNode? hooks = settingsPath is null ? null : JsonNode.Parse(File.ReadAllText(settingsPath))?["hooks"];
var endLock = new object();
bool ended = false;

// SessionStart hooks match on the start source, as in Claude Code.
string source = resumeId is null ? "startup" : "resume";
Fire("SessionStart", source, ("source", source));
// Ctrl+C ends the session like /exit.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; End(); };

while (true)
{
    Console.Write("> ");
    string? line = Console.ReadLine();
    if (line is null || line.Trim() == "/exit") break;
    if (line.Trim().Length == 0) continue;
    Fire("UserPromptSubmit", null, ("prompt", line));
    Console.WriteLine(line);
    Fire("Stop", null);
}
End();

void End()
{
    lock (endLock)
    {
        if (!ended) { ended = true; Fire("SessionEnd", null); }
        Environment.Exit(0);
    }
}

// Runs every command hook declared for the event whose matcher matches, one after the other, each
// through /bin/sh with the event's JSON on stdin; their output is not shown.
void Fire(string eventName, string? matchOn, params (string Key, string Value)[] extra)
{
    var payload = new JsonObject
    {
        ["session_id"] = sessionId,
        ["cwd"] = Environment.CurrentDirectory,
        ["hook_event_name"] = eventName,
    };
    foreach (var (key, value) in extra) payload[key] = value;
    string json = payload.ToJsonString();

    foreach (JsonNode? entry in hooks?[eventName]?.AsArray() ?? new JsonArray())
    {
        string? matcher = (string?)entry?["matcher"];
        bool matches = string.IsNullOrEmpty(matcher) || matcher == "*" || matchOn is null
            || Regex.IsMatch(matchOn, "^(?:" + matcher + ")$");
        if (!matches) continue;
        foreach (JsonNode? hook in entry?["hooks"]?.AsArray() ?? new JsonArray())
        {
            if ((string?)hook?["type"] != "command" || (string?)hook["command"] is not { } command) continue;
            var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
            using var process = Process.Start(psi)!;
            process.StandardInput.Write(json);
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
    }
}

// Splits a command-line tail into arguments: whitespace separates, double quotes group, and inside
// quotes \" and \\ stand for " and \.
static List<string> Split(string text)
{
    var result = new List<string>();
    var current = new StringBuilder();
    bool quoted = false, started = false;
    for (int i = 0; i < text.Length; i++)
    {
        char c = text[i];
        if (quoted && c == '\\' && i + 1 < text.Length && text[i + 1] is '"' or '\\') current.Append(text[++i]);
        else if (c == '"') { quoted = !quoted; started = true; }
        else if (char.IsWhiteSpace(c) && !quoted)
        {
            if (started) result.Add(current.ToString());
            current.Clear();
            started = false;
        }
        else { current.Append(c); started = true; }
    }
    if (started) result.Add(current.ToString());
    return result;
}
