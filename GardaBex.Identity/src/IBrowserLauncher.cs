namespace GardaBex.Identity;

/// <summary>
/// Abstraction so sign-in can run without opening a real browser.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Opens the user's default browser to <paramref name="url"/>.
    /// </summary>
    void Launch(string url);
}
