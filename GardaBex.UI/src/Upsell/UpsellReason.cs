namespace GardaBex.UI.Upsell;

/// <summary>
/// The gated feature an upsell banner is shown for.
/// </summary>
public enum UpsellReason
{
    /// <summary>
    /// Values are explicit, so keep them fixed when adding members; reordering would not renumber
    /// existing ones.
    /// </summary>
    SecondSession = 0,
    Personalization = 1,
    CustomSkin = 2,
}
