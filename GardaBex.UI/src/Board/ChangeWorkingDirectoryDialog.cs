using System;
using System.Threading.Tasks;
using GardaBex.Persistence;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Board;

public sealed partial class ChangeWorkingDirectoryDialog : ContentDialog
{
    public ChangeWorkingDirectoryDialogViewModel ViewModel { get; }

    public string? SelectedPath { get; private set; }

    public ChangeWorkingDirectoryDialog(
        string? currentDirectory,
        Func<Task<string?>> browseFolderAsync,
        IRecentDirectoriesStore recentsStore,
        ILogger logger,
        IDispatcher? dispatcher = null)
    {
        // With no current directory, no picked folder counts as the one the session already has.
        ViewModel = new ChangeWorkingDirectoryDialogViewModel(
            currentDirectory ?? string.Empty,
            browseFolderAsync,
            recentsStore,
            logger,
            dispatcher,
            null);

        // Bindings.Update() re-evaluates every x:Bind, including OneWay ones, so any view-model
        // property change refreshes the whole dialog.
        ViewModel.PropertyChanged += (_, _) => Bindings.Update();

        PrimaryButtonClick += OnPrimaryButtonClick;
        Opened += OnOpened;

        InitializeComponent();
    }

    private async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Focus the path box so the user can start typing a path right away.
        PathBox.Focus(FocusState.Programmatic);

        // Load recents AFTER the dialog opens so the user sees the
        // dialog instantly; the recents list pops in once the UI
        // thread is free.
        await ViewModel.LoadRecentsAsync(default);
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The Switch button is bound to CanSwitch, but Enter fires the default primary button, so
        // the check is repeated here.
        if (!ViewModel.CanSwitch)
        {
            // Cancel keeps the dialog open instead of closing with an invalid path.
            args.Cancel = true;
            return;
        }

        // Trim so surrounding whitespace typed into the box never reaches the caller.
        SelectedPath = ViewModel.SelectedPath!.Trim();
        // Fire-and-forget — bumping MRU is best-effort, not on the
        // critical path.
        _ = ViewModel.RecordCommitAsync();
    }

    private async void OnRecentItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RecentDirectoryRow row)
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound view model needs.
            await ViewModel.SelectRecentAsync(row).ConfigureAwait(true);
        }
    }
}
