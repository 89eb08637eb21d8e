/*
 * Content presenter that shows the hand cursor while the pointer is over it.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Board;

internal sealed class ClipToBoundsHost : ContentPresenter
{
    public ClipToBoundsHost() =>
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
}
