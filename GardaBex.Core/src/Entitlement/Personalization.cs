namespace GardaBex.Core.Entitlement;

/// <summary>
/// The single seam for the cosmetic-vs-accessibility personalization split.
/// Every consumer asks the same question through these helpers so the
/// boundary between what's sellable and what's universal lives in exactly
/// one place.
/// </summary>
public static class PersonalizationPolicy
{
    public static bool IsAccessibilityField(PersonalizationField field) =>
        field is PersonalizationField.FontSize
            or PersonalizationField.FontFamily
            or PersonalizationField.HighContrastOverride;

    /// <summary>
    /// Anything not listed as accessibility is cosmetic, so a newly added field is gated by default
    /// until added to IsAccessibilityField.
    /// </summary>
    public static bool IsCosmeticField(PersonalizationField field) =>
        !IsAccessibilityField(field);

    /// <summary>
    /// Accessibility fields never require an upgrade, whatever the unlock flag says.
    /// </summary>
    public static bool RequiresUpgrade(PersonalizationField field, bool personalizationUnlocked) =>
        !personalizationUnlocked && IsCosmeticField(field);
}

/// <summary>
/// The tier-aware session cap. Not a raw count check: a session whose
/// terminal exited (<see cref="SessionStatus.Stopped"/>) or whose pane
/// died (<see cref="SessionStatus.Errored"/>) frees its slot even though its
/// worktree note may still read active. Reuses the existing status values
/// rather than adding a new one.
/// </summary>
public static class SessionCapPolicy
{
    /// <summary>
    /// Every status other than Stopped and Errored holds a slot, including any status added
    /// later.
    /// </summary>
    public static bool IsActive(SessionStatus status) =>
        status is not (SessionStatus.Stopped or SessionStatus.Errored);

    /// <summary>
    /// Counts the slot-holding statuses in a snapshot taken at the start of a
    /// launch/check, so an action isn't gated by an in-flight mutation racing
    /// it. The caller owns excluding its own target session from the snapshot.
    /// </summary>
    public static int CountActive(IEnumerable<SessionStatus> statuses)
    {
        // An empty sequence counts zero.
        ArgumentNullException.ThrowIfNull(statuses);
        var count = 0;
        foreach (var status in statuses)
        {
            if (IsActive(status))
            {
                count++;
            }
        }

        return count;
    }

    /// <param name="activeCountExcludingTarget">Slot-holding sessions at the
    /// time of the check, excluding the session about to launch/resume.</param>
    public static bool CanStart(int activeCountExcludingTarget, int maxActiveSessions) =>
        activeCountExcludingTarget < maxActiveSessions;
}
