using GardaBex.UI.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.Tests.App;

public sealed class DiagnosticConsentTests
{
    /// <summary>The dialog's answer as CompositionRoot.MaybeShowConsentDialogAsync maps it to the saved choice.</summary>
    [Theory]
    [InlineData(ContentDialogResult.Primary, true)]
    [InlineData(ContentDialogResult.Secondary, false)]
    public void Only_the_primary_button_is_consent(ContentDialogResult result, bool consent)
    {
        Assert.Equal(consent, DiagnosticConsentDialogViewModel.MapResult(result));
    }
}
