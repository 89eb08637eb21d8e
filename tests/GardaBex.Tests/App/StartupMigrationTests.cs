/*
 * Runs the three startup steps against temp profile folders and checks what moves, what stays and
 * what is rewritten. The constructor points the profile variables at a fresh temp root, and
 * Dispose restores the old values and deletes the root. The migration results read as a pair of
 * counts that line up with entries moved and entries kept back because the target already had
 * them.
 */
using GardaBex.Persistence;
using GardaBex.Persistence.Models;

namespace GardaBex.Tests.App;

/// <summary>
/// What Program.Main does before any window: the legacy-folder migration, the move of host data
/// into the data folder, and the stale update-feed rewrite. The profile folders resolve through
/// XDG_CONFIG_HOME (ApplicationData) and XDG_DATA_HOME (LocalApplicationData), set to temp folders.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class StartupMigrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("gbx-start-").FullName;
    /// <summary>
    /// The previous values, possibly null, are kept so Dispose can put them back; setting null
    /// removes the variable.
    /// </summary>
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _roaming;
    private readonly string _local;

    public StartupMigrationTests()
    {
        _roaming = Directory.CreateDirectory(Path.Combine(_root, "config")).FullName;
        _local = Directory.CreateDirectory(Path.Combine(_root, "data")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _roaming);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _local);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Start_moves_legacy_folders_and_host_data_then_rewrites_the_moved_settings_feed_and_is_a_no_op_the_second_time()
    {
        var log = Serilog.Core.Logger.None;
        // The settings file is saved under the legacy roaming folder with a stale feed, so the
        // rewrite can only succeed if it runs after the move.
        await new JsonSettingsStore(Path.Combine(_roaming, "GardaBex", "settings.json"), DefaultFileSystem.Instance, log)
            .SaveAsync(Settings.Default with { UpdateFeedUrl = "https://legacy-feed-two.example/prerelease/" });
        Directory.CreateDirectory(Path.Combine(_local, "GardaBex", "sessions", "s1"));
        Directory.CreateDirectory(Path.Combine(_local, "GardaBex", "identity"));
        File.WriteAllText(Path.Combine(_local, "GardaBex", "app.log"), "log");

        // Four legacy entries move (the settings file and the three local ones) with none kept
        // back; then identity and sessions move from the host folder into the data folder, and the
        // feed is rewritten.
        Assert.Equal((new(4, 0), new(2, 0), true), Start());

        var settings = await new JsonSettingsStore(DefaultFileSystem.Instance, log).LoadAsync();
        Assert.Equal("https://updates.example/updates-prerelease/", settings.UpdateFeedUrl);
        Assert.Equal(["app.log"], Entries(Path.Combine(_local, "Ixberix")));
        Assert.Equal(["identity", "sessions"], Entries(Path.Combine(_local, "Ixberix-Data")));
        Assert.False(Directory.Exists(Path.Combine(_roaming, "GardaBex")) || Directory.Exists(Path.Combine(_local, "GardaBex")));
        // A second run finds nothing to move or rewrite.
        Assert.Equal((new(0, 0), new(0, 0), false), Start());
    }

    [Fact]
    public void Legacy_entries_never_overwrite_existing_ones_and_a_skipped_entry_keeps_the_legacy_folder()
    {
        Directory.CreateDirectory(Path.Combine(_root, "GardaBex", "skins"));
        File.WriteAllText(Path.Combine(_root, "GardaBex", "state.json"), "old");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "Ixberix")).FullName, "state.json"), "new");

        // skins moves, but state.json is kept back because the target has its own, giving one
        // moved and one kept; a missing root gives zero and zero.
        Assert.Equal((1, 1), PersistencePaths.MigrateLegacyTree(_root));

        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "Ixberix", "state.json")));
        Assert.Equal(["skins", "state.json"], Entries(Path.Combine(_root, "Ixberix")));
        // The legacy folder survives, holding only the entry it could not move.
        Assert.Equal(["state.json"], Entries(Path.Combine(_root, "GardaBex")));
        Assert.Equal((0, 0), PersistencePaths.MigrateLegacyTree(Path.Combine(_root, "none")));
    }

    [Fact]
    public void Only_host_data_entries_move_into_the_data_folder_and_a_folder_is_never_moved_into_itself()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "Ixberix")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(_root, "Ixberix-Data", "sessions")).Parent!.FullName;
        foreach (var dir in new[] { "Identity", "Sentry", "sessions", "skins" }) Directory.CreateDirectory(Path.Combine(source, dir));
        foreach (var file in new[] { "device.json", "probe-1.log", "settings.json" }) File.WriteAllText(Path.Combine(source, file), "");

        // Four host-data entries move; sessions stays because the target already has one, and
        // settings.json and skins are not host data, so the result is four moved and one kept.
        Assert.Equal(new(4, 1), PersistencePaths.MigrateInRootDataToDataDir(source, target));

        Assert.Equal(["sessions", "settings.json", "skins"], Entries(source));
        Assert.Equal(["device.json", "Identity", "probe-1.log", "Sentry", "sessions"], Entries(target));
        // The same folder given with a trailing separator still counts as itself, so nothing
        // moves.
        Assert.Equal(new(0, 0), PersistencePaths.MigrateInRootDataToDataDir(target, target + Path.DirectorySeparatorChar));
    }

    [Theory]
    [InlineData("https://legacy-feed-one.example/release/", "https://updates.example/updates/")]
    [InlineData("https://legacy-feed-two.example/release", null)]
    [InlineData("{ not json", null)]
    public void Only_the_exact_old_feed_urls_are_rewritten_and_nothing_else_in_the_file_changes(string stored, string? rewritten)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_roaming, "Ixberix")).FullName, "settings.json");
        // A second property in the file shows that only the URL text changes; input starting with
        // a brace is written as is, to make an unparsable file.
        string Json(string url) => url.StartsWith('{') ? url : $$"""{ "updateFeedUrl": "{{url}}", "theme": 2 }""";
        File.WriteAllText(path, Json(stored));

        // The second row differs from a known URL only by its missing trailing slash and is left
        // alone, as is the unparsable file; the return value tells whether a rewrite happened.
        Assert.Equal(rewritten is not null, PersistencePaths.RewriteStaleUpdateFeedUrlIfPresent());

        Assert.Equal(Json(rewritten ?? stored), File.ReadAllText(path));
    }

    private static (PersistencePaths.FolderMigrationResult, PersistencePaths.FolderMigrationResult, bool) Start() =>
        (PersistencePaths.MigrateLegacyFoldersIfPresent(), PersistencePaths.MigrateInRootDataToDataDirIfPresent(),
            PersistencePaths.RewriteStaleUpdateFeedUrlIfPresent());

    /// <summary>
    /// Sorting ignores case, so Identity falls between device.json and probe-1.log, as the expected
    /// arrays assume.
    /// </summary>
    private static string[] Entries(string dir) =>
        [.. Directory.EnumerateFileSystemEntries(dir).Select(p => Path.GetFileName(p)).Order(StringComparer.OrdinalIgnoreCase)];
}
