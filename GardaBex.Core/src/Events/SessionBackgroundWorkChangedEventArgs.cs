namespace GardaBex.Core.Events;

/// <summary>
/// Event arguments carrying the <see cref="Session"/> whose count of
/// pending background launches changed, together with the count before
/// and after the change.
/// </summary>
public sealed class SessionBackgroundWorkChangedEventArgs : EventArgs
{
    /// <summary>Constructs the event args with the new session state and the count delta.</summary>
    public SessionBackgroundWorkChangedEventArgs(Session session, int previousCount, int newCount)
    {
        // The counts are stored as given, with no check that they differ or are non-negative.
        Session = session;
        PreviousCount = previousCount;
        // HasBackgroundWork depends only on NewCount, so a change from 3 to 1 still reports true.
        NewCount = newCount;
    }

    /// <summary>
    /// The session whose pending-launch count changed.
    /// </summary>
    public Session Session { get; }

    /// <summary>
    /// The pending-launch count before the change. Paired with
    /// <see cref="NewCount"/> to detect the transition direction.
    /// </summary>
    public int PreviousCount { get; }

    /// <summary>
    /// The pending-launch count after the change.
    /// </summary>
    public int NewCount { get; }

    /// <summary>
    /// True when <see cref="NewCount"/> is above zero.
    /// </summary>
    public bool HasBackgroundWork => NewCount > 0;
}
