using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Diagnostics;

/// <summary>
/// Opt-in export consent dialog. Every export defaults to excluding
/// raw user content. Confirming here opts the bundle into including it.
/// </summary>
public sealed partial class DiagnosticConsentDialog : ContentDialog
{
    public DiagnosticConsentDialog()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Pure mapping helper kept separate from the dialog so we can unit-test the
/// rule ("ContentDialog result Primary => IncludeUserContent = true; everything
/// else => false") without standing up a XamlRoot or a WinUI host.
/// </summary>
public static class DiagnosticConsentDialogViewModel
{
    /// <summary>
    /// Only the primary button counts as consent. None (dismissed or Escape) and Secondary both map
    /// to excluding user content.
    /// </summary>
    public static bool MapResult(ContentDialogResult result)
    {
        return result == ContentDialogResult.Primary;
    }
}
