using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Toasts;

/// <summary>
/// A minimal, test-friendly view of a toast's visual state. The
/// real implementation wraps a native <c>Microsoft.UI.Xaml.Controls.InfoBar</c>;
/// BoardViewModel never touches Controls directly.
/// </summary>
public interface IInfoBar
{
    /// <summary>Maps to <c>InfoBar.Title</c> — set to the spec's toast title.</summary>
    string Title { get; set; }

    /// <summary>Maps to <c>InfoBar.Message</c>.</summary>
    string Message { get; set; }

    /// <summary>
    /// Maps to <c>InfoBar.Severity</c>: Error for a create-path unresolved decide,
    /// Warning for a Recents-prune summary.
    /// </summary>
    InfoBarSeverity Severity { get; set; }

    /// <summary>Maps to <c>InfoBar.IsOpen</c> — whether the toast is shown.</summary>
    bool IsOpen { get; set; }
}
