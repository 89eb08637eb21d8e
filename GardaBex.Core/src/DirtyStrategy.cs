namespace GardaBex.Core;

/// <summary>How uncommitted changes are handled.</summary>
public enum DirtyStrategy
{
    /// <summary>
    /// Persisted values are explicit; renumbering would change their meaning.
    /// </summary>
    Plain = 0,
    Stash = 1,
    BringWithMe = 2,
}
