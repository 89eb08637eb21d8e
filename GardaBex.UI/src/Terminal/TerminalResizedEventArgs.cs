/*
 * Carries a terminal's new size as column and row counts, each a short.
 */
namespace GardaBex.UI.Terminal;

public sealed class TerminalResizedEventArgs : EventArgs
{
    public TerminalResizedEventArgs(short columns, short rows)
    {
        Columns = columns;
        Rows = rows;
    }

    public short Columns { get; }
    public short Rows { get; }
}
