using GardaBex.Persistence;
using GardaBex.Persistence.Models;
using Serilog.Core;

namespace GardaBex.Tests.Persistence;

public sealed class JsonStoreTests : IDisposable
{
    private static readonly DefaultFileSystem Fs = DefaultFileSystem.Instance;
    private static readonly DateTime At = new(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
    /// <summary>
    /// Each test gets its own temp folder, which Dispose deletes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gbx-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Store files sit in a not-yet-created subfolder, as on first run.</summary>
    private string Data(string name) => Path.Combine(_dir, "data", name);

    [Fact]
    public async Task Stores_save_and_load_back()
    {
        var settings = Settings.Default with { Theme = ThemeMode.Light, TerminalFontSize = 18, ShellCommand = "bash" };
        var board = new BoardState
        {
            Sessions = [new PersistedSession { Id = Guid.NewGuid(), Name = "api", WorkingDirectory = _dir, SlotNumber = 2, AccentColor = "#12ab34", BoardPosition = new(10, 20) }],
        };
        // Every store saves into the missing "data" subfolder, so each one has to create its
        // directory before writing.
        await new JsonSettingsStore(Data("settings.json"), Fs, Logger.None).SaveAsync(settings);
        await new JsonStateStore(Data("state.json"), Fs, Logger.None).SaveAsync(board);
        // The clock delegate pins the recorded time, so the loaded entry compares equal to At.
        await new JsonRecentDirectoriesStore(Data("recent.json"), Fs, Logger.None, () => At).RecordSelectionAsync(_dir);
        await new JsonManuallyAddedReposStore(Data("repos.json"), Fs, Logger.None).AddAsync(_dir);

        Assert.Equal(settings, await new JsonSettingsStore(Data("settings.json"), Fs, Logger.None).LoadAsync());
        Assert.Equal(board.Sessions, (await new JsonStateStore(Data("state.json"), Fs, Logger.None).LoadAsync()).Sessions);
        Assert.Equal([new RecentDirectory(_dir, At)], (await new JsonRecentDirectoriesStore(Data("recent.json"), Fs, Logger.None).LoadAsync()).EntriesOrEmpty);
        Assert.Equal([new ManuallyAddedRepo(_dir)], (await new JsonManuallyAddedReposStore(Data("repos.json"), Fs, Logger.None).LoadAsync()).EntriesOrEmpty);
        // A save must leave no *.tmp file behind in the store folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "data"), "*.tmp"));
    }

    /// <summary>
    /// A null case writes no file at all, and the literal "null" is valid JSON that still counts as
    /// corrupt.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public async Task Missing_or_corrupt_file_loads_defaults_and_sets_corrupt_file_aside(string? content)
    {
        var path = Path.Combine(_dir, "settings.json");
        if (content is not null) File.WriteAllText(path, content);

        Assert.Same(Settings.Default, await new JsonSettingsStore(path, Fs, Logger.None).LoadAsync());
        Assert.False(File.Exists(path));
        // Only a file that exists and is corrupt is renamed to settings.json.broken-*; a missing
        // file leaves nothing behind.
        Assert.Equal(content is null ? 0 : 1, Directory.GetFiles(_dir, "settings.json.broken-*").Length);
    }

    [Fact]
    public async Task An_update_while_the_file_cannot_be_read_fails_and_keeps_the_saved_settings()
    {
        var path = Path.Combine(_dir, "settings.json");
        await new JsonSettingsStore(path, Fs, Logger.None).SaveAsync(Settings.Default with { Theme = ThemeMode.Light });
        var locked = new JsonSettingsStore(path, new UnreadableFileSystem(), Logger.None);

        Assert.Same(Settings.Default, await locked.LoadAsync());
        // An update must fail rather than write the change over defaults and lose the saved theme.
        await Assert.ThrowsAsync<IOException>(() => locked.UpdateAsync(s => s with { TerminalFontSize = 18 }));
        Assert.Equal(ThemeMode.Light, (await new JsonSettingsStore(path, Fs, Logger.None).LoadAsync()).Theme);
    }

    /// <summary>The disk as it is while another process holds the store file locked.</summary>
    private sealed class UnreadableFileSystem : IFileSystem
    {
        public bool FileExists(string path) => Fs.FileExists(path);
        public void CreateDirectory(string path) => Fs.CreateDirectory(path);
        public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct) => throw new IOException("The file is in use.");
        public Task WriteAllBytesAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken ct) => Fs.WriteAllBytesAsync(path, bytes, ct);
        public void Move(string source, string destination, bool overwrite) => Fs.Move(source, destination, overwrite);
        public void Delete(string path) => Fs.Delete(path);
        public void DeleteDirectory(string path, bool recursive) => Fs.DeleteDirectory(path, recursive);
    }

    [Fact]
    public async Task Hand_edited_values_out_of_range_are_pulled_back_on_load()
    {
        var settingsPath = Path.Combine(_dir, "settings.json");
        File.WriteAllText(settingsPath, """{"terminalFontSize":40,"terminalLineHeight":0.5,"contextMeter":{"warningTokens":-5,"criticalTokens":999999},"soundMasterVolume":150,"shellCommand":"  "}""");
        var s = await new JsonSettingsStore(settingsPath, Fs, Logger.None).LoadAsync();
        // Out-of-range values come back as: font 40 to 24, line height 0.5 to 1.0, warning -5 to
        // 0, critical 999999 to 200000, volume 150 to 100, blank shell to "powershell.exe".
        Assert.Equal((24, 1.0, 0, 200000, 100, "powershell.exe"),
            (s.TerminalFontSize, s.TerminalLineHeight, s.ContextMeter.WarningTokens, s.ContextMeter.CriticalTokens, s.SoundMasterVolume, s.ShellCommand));

        var statePath = Path.Combine(_dir, "state.json");
        File.WriteAllText(statePath, """{"sessions":[{"name":"a","slotNumber":12,"terminalFontSize":8,"accentColor":"#FFF"},{"name":"b","slotNumber":3,"accentColor":"#00ff00"}]}""");
        var sessions = (await new JsonStateStore(statePath, Fs, Logger.None).LoadAsync()).Sessions;
        // Invalid session values are cleared to null instead of pulled into range; the three-digit
        // "#FFF" is rejected as an accent.
        Assert.Equal((null, null, null), (sessions[0].SlotNumber, sessions[0].TerminalFontSize, sessions[0].AccentColor));
        Assert.Equal((3, "#00ff00"), (sessions[1].SlotNumber, sessions[1].AccentColor));
    }

    [Fact]
    public async Task Path_lists_dedupe_by_normalised_path()
    {
        var recents = new JsonRecentDirectoriesStore(Data("recent.json"), Fs, Logger.None);
        // Twelve selections against a list of ten drops the two oldest, d0 and d1.
        for (var i = 0; i < 12; i++) await recents.RecordSelectionAsync(Path.Combine(_dir, "d" + i));
        // With the trailing slash, d5 moves to the front instead of adding a second entry.
        await recents.RecordSelectionAsync(Path.Combine(_dir, "d5") + "/");
        Assert.Equal(["d5", "d11", "d10", "d9", "d8", "d7", "d6", "d4", "d3", "d2"],
            (await recents.LoadAsync()).EntriesOrEmpty.Select(e => Path.GetFileName(e.Path)));

        var repos = new JsonManuallyAddedReposStore(Data("repos.json"), Fs, Logger.None);
        var a = Path.Combine(_dir, "a");
        var b = Path.Combine(_dir, "b");
        await repos.AddAsync(a);
        // The same folder with a trailing slash is not added again.
        await repos.AddAsync(a + "/");
        await repos.AddAsync(b);
        // "a/x/.." normalises to a, so the remove still finds the entry.
        await repos.RemoveAsync(Path.Combine(a, "x", ".."));
        Assert.Equal([new ManuallyAddedRepo(b)], (await repos.LoadAsync()).EntriesOrEmpty);
    }
}
