using GardaBex.Persistence;
using GardaBex.UI.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.Tests.App;

public sealed class DiagnosticConsentTests
{
    /// <summary>
    /// The dialog's answer as CompositionRoot.MaybeShowConsentDialogAsync records it: MapResult, then
    /// the settings store's UpdateAsync; a later start reads the choice back from settings.json.
    /// </summary>
    [Theory]
    [InlineData(ContentDialogResult.Primary, true)]
    [InlineData(ContentDialogResult.Secondary, false)]
    [InlineData(ContentDialogResult.None, false)]
    public async Task Only_the_primary_button_is_consent_and_the_choice_is_saved_in_settings(ContentDialogResult result, bool consent)
    {
        var dir = Directory.CreateTempSubdirectory("gbx-consent-").FullName;
        var path = Path.Combine(dir, "settings.json");
        var log = Serilog.Core.Logger.None;
        try
        {
            var optedIn = DiagnosticConsentDialogViewModel.MapResult(result);
            await new JsonSettingsStore(path, DefaultFileSystem.Instance, log).UpdateAsync(s => s with { SendDiagnosticReports = optedIn });

            Assert.Equal(consent, (await new JsonSettingsStore(path, DefaultFileSystem.Instance, log).LoadAsync()).SendDiagnosticReports);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
