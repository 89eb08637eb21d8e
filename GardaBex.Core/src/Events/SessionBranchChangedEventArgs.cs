namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose current
/// branch just changed plus the prior and new branch names.
/// </summary>
public sealed class SessionBranchChangedEventArgs : EventArgs
{
    /// <summary>
    /// Constructs the event args with the previous and new branch
    /// names for the affected <paramref name="session"/>.
    /// </summary>
    public SessionBranchChangedEventArgs(Session session, string? oldBranch, string? newBranch)
    {
        // A null on either side can mean no branch; a change from null to "main" is a valid
        // transition.
        Session = session;
        OldBranch = oldBranch;
        NewBranch = newBranch;
    }

    /// <summary>
    /// The session whose current branch changed.
    /// </summary>
    public Session Session { get; }

    /// <summary>
    /// The previous branch name; may be <c>null</c>.
    /// </summary>
    public string? OldBranch { get; }

    /// <summary>
    /// The new branch name; may be <c>null</c>.
    /// </summary>
    public string? NewBranch { get; }
}
