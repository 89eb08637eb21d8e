namespace GardaBex.UI.ChangeView;

/// <summary>A row in the commit dropdown: the full hash (empty for Working tree) + a display label.</summary>
public sealed record CommitChoice(string Hash, string Label)
{
    /// <summary>
    /// The ComboBox shows ToString, so the label is displayed instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
