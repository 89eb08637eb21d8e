/*
 * Code-behind for the sidebar session list. Until Initialize supplies the board view model, the
 * event handlers return early. While the search box holds non-blank text, the list shows a rebuilt
 * filtered copy of the sessions with drag reordering turned off. Otherwise it binds straight to
 * the view model's collection, and a finished drag sends the new order back. A flag marks
 * selection writes made by code, so they are not treated as user picks.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace GardaBex.UI.Board;

public sealed partial class Sidebar : UserControl
{
    private BoardViewModel? _viewModel;
    /// <summary>
    /// True only while this code sets SelectedItem itself; OnSelectionChanged ignores changes
    /// raised during that window.
    /// </summary>
    private bool _suppressSelectionSync;
    /// <summary>
    /// Holds the same card instances as Sessions and is refilled from scratch on each query change,
    /// and on each collection change while a query is active.
    /// </summary>
    private readonly ObservableCollection<SessionCardViewModel> _filteredSessions = new();
    private string _query = string.Empty;

    public Sidebar()
    {
        InitializeComponent();
    }

    public void Initialize(BoardViewModel viewModel)
    {
        _viewModel = viewModel;
        SessionList.ItemsSource = viewModel.Sessions;
        viewModel.Sessions.CollectionChanged += OnSessionsCollectionChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        UpdateLiveCount();
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // A null Text becomes empty, which counts as no filter.
        _query = SearchBox.Text ?? string.Empty;
        ApplyFilterState();
    }

    private void ApplyFilterState()
    {
        if (_viewModel is null)
        {
            return;
        }

        // A whitespace-only query counts as no filter, the same rule SidebarSearchFilter applies.
        if (!string.IsNullOrWhiteSpace(_query))
        {
            RebuildFilteredSessions();
            // The source is swapped only when it differs, so the list is not rebound on every
            // keystroke.
            if (!ReferenceEquals(SessionList.ItemsSource, _filteredSessions))
            {
                SessionList.ItemsSource = _filteredSessions;
            }

            // Reordering is off while filtered because OnDragItemsCompleted reads the order from
            // the full Sessions collection, and a reordered subset would not change it.
            SessionList.CanReorderItems = false;
            SessionList.CanDragItems = false;
            return;
        }

        if (!ReferenceEquals(SessionList.ItemsSource, _viewModel.Sessions))
        {
            SessionList.ItemsSource = _viewModel.Sessions;
        }

        SessionList.CanReorderItems = true;
        SessionList.CanDragItems = true;
    }

    private void RebuildFilteredSessions()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Clearing the list drops its selection and raises SelectionChanged with null. The flag
        // keeps that from clearing the view model's selection, which is then restored below.
        _suppressSelectionSync = true;
        try
        {
            _filteredSessions.Clear();
            foreach (var session in _viewModel.Sessions)
            {
                if (SidebarSearchFilter.Matches(_query, session.Name, session.WorkingDirectoryFull))
                {
                    _filteredSessions.Add(session);
                }
            }

            SessionList.SelectedItem = _viewModel.SelectedSession;
        }
        finally
        {
            _suppressSelectionSync = false;
        }
    }

    private void OnSessionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // When no query is active, the list is bound to Sessions itself and already shows the
        // change, so only the filtered copy needs rebuilding.
        if (!string.IsNullOrWhiteSpace(_query))
        {
            RebuildFilteredSessions();
        }

        UpdateLiveCount();
    }

    private void UpdateLiveCount()
    {
        // Shows "0 live" before Initialize has run.
        var count = _viewModel?.LiveSessionCount ?? 0;
        LiveCountText.Text = $"{count} live";
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is null || _suppressSelectionSync)
        {
            return;
        }

        // A cleared selection or a non-card item sets null. Focus is requested after the
        // assignment, so it acts on the new selection.
        _viewModel.SelectedSession = SessionList.SelectedItem as SessionCardViewModel;
        _viewModel.EnterFocusForSelectedAsync();
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Clicking the card that is already selected raises no SelectionChanged, so this handler
        // is what re-enters focus in that case.
        var clicked = e.ClickedItem as SessionCardViewModel;
        if (clicked is null)
        {
            return;
        }

        _viewModel.SelectedSession = clicked;
        _viewModel.EnterFocusForSelectedAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardViewModel.SelectedSession))
        {
            // Programmatic update — guard against re-firing SelectionChanged as user input.
            _suppressSelectionSync = true;
            try
            {
                // A null selection in the view model clears the list's selection.
                SessionList.SelectedItem = _viewModel?.SelectedSession;
            }
            finally
            {
                _suppressSelectionSync = false;
            }
        }
        else if (e.PropertyName == nameof(BoardViewModel.LiveSessionCount))
        {
            UpdateLiveCount();
        }
    }

    private void OnSidebarTextTrimmedChanged(TextBlock sender, IsTextTrimmedChangedEventArgs args)
    {
        // The tooltip shows the full text only while it is cut off, and is removed once it fits.
        ToolTipService.SetToolTip(sender, sender.IsTextTrimmed ? sender.Text : null);
    }

    private void OnItemRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The handler is attached to the per-item root Grid template, so the sender IS the card's container element.
        var element = sender as FrameworkElement;
        if (element is null)
        {
            return;
        }

        var card = element.DataContext as SessionCardViewModel;
        if (card is null)
        {
            return;
        }

        // A new flyout is built for each right-tap and opens at the pointer position relative to
        // the card.
        var flyout = SessionCardMenuBuilder.Build(card, _viewModel, XamlRoot, ActualTheme, null);
        flyout.ShowAt(element, new FlyoutShowOptions { Position = e.GetPosition(element) });

        // Suppress the system-level context menu so only this flyout appears.
        e.Handled = true;
    }

    private void OnDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Drag is only enabled when the list is bound to Sessions, so by this point that
        // collection already holds the dragged order. The returned task is discarded.
        var order = new List<Guid>(_viewModel.Sessions.Count);
        foreach (var card in _viewModel.Sessions)
        {
            order.Add(card.SessionId);
        }

        _ = _viewModel.ReorderSessionsAsync(order);
    }
}
