using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace GardaBex.UI.Board;

/// <summary>
/// The board: a scrollable canvas with one <see cref="SkinCard"/> per
/// <see cref="BoardViewModel.Sessions"/> entry, each at its card's board position
/// (<see cref="SessionCardViewModel.X"/>/<see cref="SessionCardViewModel.Y"/>, placed and
/// persisted by the view model). Each card sits in a <see cref="ClipToBoundsHost"/> that a
/// <see cref="CardDragBehavior"/> drags around; a click opens the session's focus view.
/// </summary>
/// <remarks>
/// A card renders one skin for its lifetime, so it is rebuilt when the skin it should use
/// (<see cref="BoardViewModel.EffectiveSkin"/>) changes: its own skin override, or the
/// board-wide skin it follows.
/// </remarks>
public sealed partial class BoardSurface : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(BoardViewModel), typeof(BoardSurface), new PropertyMetadata(null, OnViewModelChanged));

    private readonly ILogger _logger = Log.ForContext<BoardSurface>();
    private readonly Dictionary<SessionCardViewModel, PlacedCard> _cards = new();

    public BoardSurface()
    {
        InitializeComponent();
    }

    /// <summary>The board state; SkinCard finds it by walking up to this surface.</summary>
    public BoardViewModel? ViewModel
    {
        get => (BoardViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var surface = (BoardSurface)d;
        if (e.OldValue is BoardViewModel oldVm)
        {
            oldVm.Sessions.CollectionChanged -= surface.OnSessionsChanged;
            oldVm.PropertyChanged -= surface.OnBoardPropertyChanged;
            surface.RemoveAllCards();
        }

        if (e.NewValue is BoardViewModel newVm)
        {
            newVm.Sessions.CollectionChanged += surface.OnSessionsChanged;
            newVm.PropertyChanged += surface.OnBoardPropertyChanged;
            foreach (var card in newVm.Sessions)
            {
                surface.AddCard(card);
            }
        }
    }

    private void OnSessionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Order has no meaning on the canvas, so a move changes nothing.
        if (e.Action == NotifyCollectionChangedAction.Move)
        {
            return;
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            RemoveAllCards();
            foreach (var card in ViewModel?.Sessions.ToList() ?? [])
            {
                AddCard(card);
            }
            return;
        }

        foreach (SessionCardViewModel card in e.OldItems ?? Array.Empty<SessionCardViewModel>())
        {
            RemoveCard(card);
        }
        foreach (SessionCardViewModel card in e.NewItems ?? Array.Empty<SessionCardViewModel>())
        {
            AddCard(card);
        }
    }

    private void OnBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Cards without their own skin follow the board-wide one.
        if (e.PropertyName == nameof(BoardViewModel.SettingsActiveSkinId))
        {
            foreach (var card in _cards.Keys.ToList())
            {
                RebuildIfSkinChanged(card);
            }
        }
    }

    private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SessionCardViewModel card || !_cards.TryGetValue(card, out var placed))
        {
            return;
        }

        switch (e.PropertyName)
        {
            // The view model moves cards on placement and reflow; a drag sets the same values.
            case nameof(SessionCardViewModel.X):
                Canvas.SetLeft(placed.Host, card.X);
                break;
            case nameof(SessionCardViewModel.Y):
                Canvas.SetTop(placed.Host, card.Y);
                break;
            case nameof(SessionCardViewModel.SkinId):
                RebuildIfSkinChanged(card);
                break;
        }
    }

    private void AddCard(SessionCardViewModel card)
    {
        var boardVm = ViewModel;
        if (boardVm is null || _cards.ContainsKey(card))
        {
            return;
        }

        // With no skin loaded at all there is nothing to render (BoardViewModel logs it).
        var skin = boardVm.EffectiveSkin(card);
        if (skin is null)
        {
            return;
        }

        // DataContext is set before the card is in the tree: SkinCard binds to it on Loaded.
        var skinCard = new SkinCard(skin, _logger) { DataContext = card };
        var host = new ClipToBoundsHost { Content = skinCard };
        Canvas.SetLeft(host, card.X);
        Canvas.SetTop(host, card.Y);
        BoardCanvas.Children.Add(host);

        var drag = new CardDragBehavior(host, card, boardVm, BoardCanvas);
        card.PropertyChanged += OnCardPropertyChanged;
        _cards[card] = new PlacedCard(host, skinCard, drag);
    }

    private void RemoveCard(SessionCardViewModel card)
    {
        if (!_cards.Remove(card, out var placed))
        {
            return;
        }

        card.PropertyChanged -= OnCardPropertyChanged;
        placed.Drag.Detach();
        // Leaving the tree unloads the SkinCard, which unhooks it and closes its WebView2.
        BoardCanvas.Children.Remove(placed.Host);
    }

    private void RemoveAllCards()
    {
        foreach (var card in _cards.Keys.ToList())
        {
            RemoveCard(card);
        }
    }

    private void RebuildIfSkinChanged(SessionCardViewModel card)
    {
        var boardVm = ViewModel;
        if (boardVm is null || !_cards.TryGetValue(card, out var placed)
            || Equals(boardVm.EffectiveSkin(card), placed.Card.ActiveSkin))
        {
            return;
        }

        RemoveCard(card);
        AddCard(card);
    }

    /// <summary>What the surface keeps per card: the canvas child, the card in it and its drag handler.</summary>
    private sealed record PlacedCard(ClipToBoundsHost Host, SkinCard Card, CardDragBehavior Drag);
}
