using GardaBex.App.Diagnostics;
using GardaBex.Persistence;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace GardaBex.App;

/// <summary>
/// The app's entry point: Velopack's install/update hook first, then the data-folder migrations
/// (CompositionRoot logs their results once the log sink exists), the stale update-feed rewrite,
/// Sentry when the user consented and the build is configured, then the WinUI application.
/// </summary>
internal static class Program
{
    internal static PersistencePaths.FolderMigrationResult? LegacyFolderMigration { get; private set; }

    internal static PersistencePaths.FolderMigrationResult? InRootDataMigration { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's hooks (install, uninstall, apply) run and exit here, before any UI exists.
        VelopackApp.Build().Run();

        LegacyFolderMigration = PersistencePaths.MigrateLegacyFoldersIfPresent();
        InRootDataMigration = PersistencePaths.MigrateInRootDataToDataDirIfPresent();
        PersistencePaths.RewriteStaleUpdateFeedUrlIfPresent();

        var settings = new JsonSettingsStore(DefaultFileSystem.Instance, Serilog.Core.Logger.None)
            .LoadAsync().GetAwaiter().GetResult();
        if (settings.SendDiagnosticReports == true && SentryBuildConfig.IsConfigured)
        {
            SentryBootstrap.Initialize(settings);
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
