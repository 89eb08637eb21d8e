/*
 * Holds editable copies of four settings, seeded from a settings snapshot in the constructor, and
 * writes them back through the settings store only when SaveAsync is called; property edits before
 * that stay in memory.
 */
using GardaBex.Core.Notifications;
using GardaBex.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Serilog;

namespace GardaBex.UI.Board;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _store;
    private readonly ILogger _logger;

    [ObservableProperty]
    private bool _autoCollapseOnWorking;

    [ObservableProperty]
    private bool _submitWithoutCollapseInverted;

    [ObservableProperty]
    private bool _sendDiagnosticReports;

    /// <summary>
    /// Path of the <c>git</c> executable, or <c>"auto"</c> to resolve it automatically.
    /// </summary>
    [ObservableProperty]
    private string _gitExecutablePath = "auto";

    public SettingsViewModel(ISettingsStore store, Persistence.Models.Settings current, ILogger logger)
    {
        _store = store;
        _logger = logger;
        AutoCollapseOnWorking = current.AutoCollapseOnWorking;
        SubmitWithoutCollapseInverted = current.SubmitWithoutCollapseInverted;
        GitExecutablePath = current.GitExecutablePath;
        // The stored flag is nullable and an unset value shows as off, so saving afterwards writes
        // an explicit false.
        SendDiagnosticReports = current.SendDiagnosticReports ?? false;
    }

    /// <summary>
    /// Persists every opted-in toggle in one atomic <see cref="ISettingsStore.UpdateAsync"/> mutation.
    /// </summary>
    public async System.Threading.Tasks.Task SaveAsync()
    {
        // The mutation is a `with` copy of the settings the store hands in, so fields not listed
        // keep their stored values; a blank or whitespace-only git path is saved as "auto", and
        // the await resumes on the captured synchronization context.
        await _store.UpdateAsync(s => s with
        {
            AutoCollapseOnWorking = AutoCollapseOnWorking,
            SubmitWithoutCollapseInverted = SubmitWithoutCollapseInverted,
            GitExecutablePath = string.IsNullOrWhiteSpace(GitExecutablePath)
                ? "auto"
                : GitExecutablePath,
            SendDiagnosticReports = SendDiagnosticReports,
        }).ConfigureAwait(true);
    }
}
