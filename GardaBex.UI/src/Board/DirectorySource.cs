namespace GardaBex.UI.Board;

/// <summary>
/// Which of the three directory affordances the view-model is driving:
/// the text box, the Recents button, or the Browse button. The engine
/// itself does not care — both share one validation path — but the view uses the
/// distinction. Null means the value did not come from a UI affordance at all
/// (the form opening, or a programmatic
/// <see cref="BoardViewModel.NewSessionDirectory"/> assignment).
/// </summary>
public enum DirectorySource
{
    /// <summary>
    /// The order and values are not used by the shown code; a null DirectorySource, not any member
    /// here, means the value came from no UI affordance.
    /// </summary>
    Typed,
    Browse,
    Recents,
}
