/*
 * Exposes a WinUI InfoBar's title, message, severity and open state through IInfoBar, with each
 * property reading and writing the wrapped control directly.
 */
using Microsoft.UI.Xaml.Controls;

namespace GardaBex.UI.Toasts;

public sealed class InfoBarAdapter : IInfoBar
{
    private readonly InfoBar _infoBar;

    public InfoBarAdapter(InfoBar infoBar) => _infoBar = infoBar;

    public string Title { get => _infoBar.Title; set => _infoBar.Title = value; }
    public string Message { get => _infoBar.Message; set => _infoBar.Message = value; }
    public InfoBarSeverity Severity { get => _infoBar.Severity; set => _infoBar.Severity = value; }
    public bool IsOpen { get => _infoBar.IsOpen; set => _infoBar.IsOpen = value; }
}
