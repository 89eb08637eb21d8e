using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace GardaBex.App;

/// <summary>
/// The WinUI application: builds the object graph on launch and shows the main window.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        await CompositionRoot.BuildAsync(DispatcherQueue.GetForCurrentThread());
        CompositionRoot.MainWindow.Activate();
    }

    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Logged and reported; the process then ends as WinUI decides (e.Handled stays false).
        CompositionRoot.Logger?.Fatal(e.Exception, "Unhandled UI exception");
        Sentry.SentrySdk.CaptureException(e.Exception);
        Serilog.Log.CloseAndFlush();
    }
}
