using GardaBex.App;
using GardaBex.App.Updates;
using GardaBex.Core.Updates;
using Velopack;

namespace GardaBex.Tests.App;

public sealed class UpdateServiceTests
{
    [Fact]
    public void A_build_with_the_placeholder_values_wires_no_sign_in_billing_or_crash_reports() =>
        Assert.Equal((false, false, false), (ClerkBuildConfig.IsConfigured, PaddleBuildConfig.IsConfigured, SentryBuildConfig.IsConfigured));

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
