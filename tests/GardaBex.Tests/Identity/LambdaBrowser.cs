using GardaBex.Identity;

namespace GardaBex.Tests.Identity;

/// <summary>
/// Test double that hands each launched URL to the given delegate.
/// </summary>
internal sealed class LambdaBrowser(Action<string> launch) : IBrowserLauncher
{
    public void Launch(string url) => launch(url);
}
