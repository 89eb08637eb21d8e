using GardaBex.App.Updates;
using GardaBex.Core.Updates;
using Velopack;

namespace GardaBex.Tests.App;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Velopack's hook runs first, as in Program.Main; from a test host the app is not installed, so
    /// the check against a local feed folder is skipped and nothing is reported.
    /// </summary>
    [Fact]
    public async Task An_app_that_is_not_installed_skips_the_check_against_a_local_feed_and_reports_nothing()
    {
        VelopackApp.Build().Run();
        var feed = Directory.CreateTempSubdirectory("gbx-feed-").FullName;
        var service = new VelopackUpdateService(() => feed, Serilog.Core.Logger.None);
        var completed = 0;
        service.CheckCompleted += (_, _) => completed++;

        await service.CheckForUpdateAsync(CancellationToken.None);

        Assert.False(service.IsInstalled);
        Assert.Equal((UpdateCheckResult.NeverChecked, null, 0, ""),
            (service.LastCheckResult, service.LastCheckedUtc, completed, service.CurrentVersionNotesHtml));
        Directory.Delete(feed);
    }
}

public sealed class UpdateChannelTests
{
    /// <summary>
    /// The What's-new page the board opens switches the feed between the stable and prerelease
    /// channels through the settings store, and the update service reads the switched feed.
    /// </summary>
    [Fact]
    public async Task The_channel_toggle_saves_the_prerelease_feed_that_the_update_service_then_reads()
    {
        var settingsPath = Path.Combine(Path.GetTempPath(), $"gbx-settings-{Guid.NewGuid():N}.json");
        var settingsStore = new GardaBex.Persistence.JsonSettingsStore(settingsPath, GardaBex.Persistence.DefaultFileSystem.Instance, Serilog.Core.Logger.None);
        GardaBex.UI.Board.BoardViewModel? boardRef = null;
        var updates = new VelopackUpdateService(() => boardRef!.Settings.UpdateFeedUrl, Serilog.Core.Logger.None);
        await using var board = await GardaBex.Tests.UI.TestBoard.CreateAsync(
            new GardaBex.Git.GitService(new GardaBex.Git.GitProcessRunner(new GardaBex.Persistence.Models.Settings(), Serilog.Core.Logger.None), Serilog.Core.Logger.None),
            settingsStore, updates);
        boardRef = board.Board;

        await board.Board.OpenWhatsNewPageCommand.ExecuteAsync(null);
        var page = board.Board.WhatsNewPageViewModel!;
        Assert.Equal((true, false), (page.IsChannelToggleEnabled, page.IsPrereleaseChannel));

        await page.SetChannelAsync(prerelease: true);

        Assert.True(page.IsPrereleaseChannel);
        Assert.Equal(GardaBex.UI.Updates.WhatsNewPageViewModel.PrereleaseChannelUrl, (await settingsStore.LoadAsync()).UpdateFeedUrl);
        Assert.Equal(GardaBex.UI.Updates.WhatsNewPageViewModel.PrereleaseChannelUrl, board.Board.Settings.UpdateFeedUrl);
        File.Delete(settingsPath);
    }
}
