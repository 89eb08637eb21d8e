using GardaBex.ConPty;
using GardaBex.Core;
using GardaBex.Core.HookChannel;
using GardaBex.Persistence;
using GardaBex.Persistence.Models;

namespace GardaBex.Tests.Sessions;

/// <summary>
/// Session managers joined as the composition root joins them, under a temp data root: the real PTY
/// factory, the JSON state store, the hook settings writer, a hook pipe server per spawn, the router
/// and the built gardabex-hook. claude.exe is the stand-in built from stubs/ClaudeCode, put first on
/// PATH; the hook helper's trace log goes under the temp root through XDG_DATA_HOME, and the settings
/// and user skins (ApplicationData) through XDG_CONFIG_HOME. The variables are process-wide and
/// inherited by the spawned processes.
/// </summary>
public abstract class StandInSessionsBase : IAsyncLifetime
{
    // This assembly runs from tests/GardaBex.Tests/bin/<Configuration>/<tfm>; the stand-in builds to
    // stubs/ClaudeCode/bin/<Configuration>/net10.0.
    private static readonly string StandInDir = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../../stubs/ClaudeCode/bin",
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!,
        "net10.0"));

    protected readonly string Root = Directory.CreateTempSubdirectory("gbx-sessions-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly List<SessionManager> _managers = [];

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("PATH", StandInDir + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        foreach (var manager in _managers)
        {
            foreach (var session in manager.Sessions)
            {
                await manager.StopAsync(session.Id, TimeSpan.FromSeconds(3));
                await manager.RemoveAsync(session.Id, TimeSpan.FromSeconds(3));
            }
            await manager.DisposeAsync();
        }
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Saves <paramref name="seed"/> (if any) as the board state and restores a new manager from it,
    /// as the app does at start; <paramref name="subscribe"/> runs before the restore.
    /// </summary>
    protected async Task<(SessionManager Manager, JsonStateStore Store)> RestoreAsync(
        Action<SessionManager>? subscribe, params PersistedSession[] seed)
    {
        var log = Serilog.Core.Logger.None;
        var store = new JsonStateStore(Path.Combine(Root, "state.json"), DefaultFileSystem.Instance, log);
        if (seed.Length > 0) await store.SaveAsync(new BoardState { Sessions = seed });
        var manager = new SessionManager(
            new ConPtySessionFactory(), store, SystemClock.Instance, log,
            new HookSettingsWriter(DefaultFileSystem.Instance, log), correlator => new HookChannelServer(correlator, log),
            new HookEventRouter(log), Path.Combine(Root, "sessions"), Path.Combine(AppContext.BaseDirectory, "gardabex-hook"),
            claudeRootPathProvider: () => Path.Combine(Root, ".claude"));
        subscribe?.Invoke(manager);
        _managers.Add(manager);
        await manager.LoadAsync();
        return (manager, store);
    }
}
