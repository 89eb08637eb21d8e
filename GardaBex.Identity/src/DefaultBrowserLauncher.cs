using System.Diagnostics;

namespace GardaBex.Identity;

/// <summary>
/// Default <see cref="IBrowserLauncher"/> implementation — fires off a
/// <see cref="Process"/> with <see cref="ProcessStartInfo.UseShellExecute"/>
/// set so the OS routes the URL to the user's default browser.
/// </summary>
public sealed class DefaultBrowserLauncher : IBrowserLauncher
{
    public void Launch(string url)
    {
        var info = new ProcessStartInfo(url)
        {
            UseShellExecute = true,
        };
        // The returned Process may be null when the shell hands the URL to an already running
        // browser; using tolerates that.
        using (Process.Start(info))
        {
            // We don't wait for exit; the user's browser owns the rest of
            // the flow and lands back at the loopback callback when done.
        }
    }
}
