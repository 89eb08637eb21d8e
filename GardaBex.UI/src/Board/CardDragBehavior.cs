/*
 * Lets the user drag a board card around a canvas, or treat a short press and release as a click
 * that opens the card's focus view. A press records the pointer position on the canvas and the
 * card's X/Y, then captures the pointer. Once a move passes a small threshold it becomes a drag:
 * the card is clamped inside the canvas and checked by CardOverlapResolver against every other
 * session card before its position is written. Releasing after a drag saves the layout. Releasing
 * without a drag opens focus. Cancel and capture loss only clear the press state, and Detach
 * unhooks the five pointer handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace GardaBex.UI.Board;

/// <summary>
/// Owns full-card non-modal dragging for one live board card.
/// Uses pointer capture so the motion stays attached to the card rather than the board background.
/// </summary>
public sealed class CardDragBehavior
{
    /// <summary>
    /// Straight-line distance the pointer must travel from the press point before a drag starts; a
    /// move of (3, 3) is about 4.24 and starts one, while (2, 3) is about 3.61 and does not.
    /// </summary>
    private const double DragThreshold = 4.0;

    private readonly FrameworkElement _root;
    private readonly SessionCardViewModel _card;
    private readonly BoardViewModel _boardVm;
    private readonly Canvas _canvas;

    private bool _isDragging;
    private bool _isPointerPressed;
    private global::Windows.Foundation.Point _pressPosition;
    /// <summary>
    /// Each move adds the total pointer delta since the press to these values, so clamping on one
    /// move never carries into the next.
    /// </summary>
    private double _pressCardX;
    private double _pressCardY;

    public CardDragBehavior(
        FrameworkElement root,
        SessionCardViewModel card,
        BoardViewModel boardVm,
        Canvas canvas)
    {
        _root = root;
        _card = card;
        _boardVm = boardVm;
        _canvas = canvas;

        _root.PointerPressed += OnPointerPressed;
        _root.PointerMoved += OnPointerMoved;
        _root.PointerReleased += OnPointerReleased;
        _root.PointerCanceled += OnPointerCanceled;
        _root.PointerCaptureLost += OnPointerCaptureLost;
    }

    public void Detach()
    {
        _root.PointerPressed -= OnPointerPressed;
        _root.PointerMoved -= OnPointerMoved;
        _root.PointerReleased -= OnPointerReleased;
        _root.PointerCanceled -= OnPointerCanceled;
        _root.PointerCaptureLost -= OnPointerCaptureLost;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Right-button presses are left unhandled, so they start neither a drag nor a focus open.
        if (e.GetCurrentPoint(_root).Properties.IsRightButtonPressed)
        {
            return;
        }

        _isPointerPressed = true;
        _isDragging = false;
        // Measured against the canvas, the same space as card X/Y, so pointer deltas map directly
        // onto card coordinates.
        _pressPosition = e.GetCurrentPoint(_canvas).Position;
        _pressCardX = _card.X;
        _pressCardY = _card.Y;
        // Capture keeps move and release events coming to this card even after the pointer leaves
        // it.
        _root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPointerPressed)
        {
            return;
        }

        var currentPoint = e.GetCurrentPoint(_canvas).Position;
        var deltaX = currentPoint.X - _pressPosition.X;
        var deltaY = currentPoint.Y - _pressPosition.Y;

        if (!_isDragging && Math.Sqrt(deltaX * deltaX + deltaY * deltaY) > DragThreshold)
        {
            _isDragging = true;
            // Stops any direct manipulation from competing with the drag once it has started.
            _root.CancelDirectManipulations();
        }

        if (!_isDragging)
        {
            return;
        }

        var cardWidth = _boardVm.ActiveSkinSize.Width;
        var cardHeight = _boardVm.ActiveSkinSize.Height;

        // If the canvas is narrower than a card, the upper bound is held at zero so the card stays
        // pinned to the left or top edge.
        var proposedX = Math.Clamp(_pressCardX + deltaX, 0, Math.Max(0, _canvas.Width - cardWidth));
        var proposedY = Math.Clamp(_pressCardY + deltaY, 0, Math.Max(0, _canvas.Height - cardHeight));

        // Every obstacle uses the active skin size, because all cards share one size.
        var obstacles = new List<CardRect>(_boardVm.Sessions.Count);
        foreach (var session in _boardVm.Sessions)
        {
            if (ReferenceEquals(session, _card))
            {
                continue;
            }
            obstacles.Add(new CardRect(session.X, session.Y, cardWidth, cardHeight));
        }

        // The card's current position acts as the previous position, so the direction of travel
        // decides which side of a blocker the card is pushed to; if no clear spot is found, the
        // card stays put for this move.
        var (resolvedX, resolvedY) = CardOverlapResolver.ResolveDrag(
            proposedX, proposedY,
            _card.X, _card.Y,
            cardWidth, cardHeight,
            obstacles);

        _card.X = resolvedX;
        _card.Y = resolvedY;
        Canvas.SetLeft(_root, _card.X);
        Canvas.SetTop(_root, _card.Y);
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPointerPressed)
        {
            return;
        }

        // State is cleared before the capture is released, so a capture-lost event caused by that
        // release finds nothing left to undo.
        var wasDragging = _isDragging;
        ResetState();
        _root.ReleasePointerCapture(e.Pointer);

        if (wasDragging)
        {
            _boardVm.PersistLayoutCommand.ExecuteAsync(null);
        }
        else if (_boardVm.OpenFocusCommand.CanExecute(_card.SessionId))
        {
            _boardVm.OpenFocusCommand.Execute(_card.SessionId);
        }

        e.Handled = true;
    }

    private void OnPointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        // Ends the gesture without saving or opening focus; any position reached during the drag
        // stays on the card.
        ResetState();
    }

    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        ResetState();
    }

    private void ResetState()
    {
        _isPointerPressed = false;
        _isDragging = false;
    }
}
