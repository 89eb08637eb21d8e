using System;

namespace GardaBex.App;

/// <summary>
/// Single source of truth for Ixberix's website URLs.
/// </summary>
internal static class IxberixWebConfig
{
    /// <summary>
    /// Public subscription page.
    /// </summary>
    public const string SubscribeUrl = "https://ixberix.example/subscribe";

    /// <summary>
    /// Account page where payment info is updated.
    /// </summary>
    public const string UpdatePaymentUrl = "https://ixberix.example/account";

    /// <summary>
    /// Ixberix website home.
    /// </summary>
    public const string HomeUrl = "https://ixberix.example";

    /// <summary>
    /// Impressum page — German-facing legal/contact page.
    /// </summary>
    public const string ImpressumUrl = "https://ixberix.example/impressum";

    /// <summary>
    /// Datenschutz page — German-facing privacy policy.
    /// </summary>
    public const string DatenschutzUrl = "https://ixberix.example/datenschutz";

    /// <summary>
    /// AGB page — German-facing terms of service.
    /// </summary>
    public const string AgbUrl = "https://ixberix.example/agb";

    /// <summary>
    /// Legal-notice page (English).
    /// </summary>
    public const string LegalNoticeUrl = "https://ixberix.example/en/legal-notice";

    /// <summary>
    /// Privacy page (English).
    /// </summary>
    public const string PrivacyUrl = "https://ixberix.example/en/privacy";

    /// <summary>
    /// Terms page (English).
    /// </summary>
    public const string TermsUrl = "https://ixberix.example/en/terms";
}
