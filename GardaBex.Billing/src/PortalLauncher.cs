using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using GardaBex.Identity;
using Serilog;

namespace GardaBex.Billing;

/// <summary>
/// Fetches the hosted billing / portal URL from the Worker's <c>POST /portal-url</c> endpoint
/// and hands it to the system browser. Never persists the URL.
/// </summary>
public sealed class PortalLauncher
{
    private readonly PaddleSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly IBrowserLauncher _browserLauncher;
    private readonly ILogger _logger;

    public PortalLauncher(
        PaddleSettings settings,
        HttpClient httpClient,
        IBrowserLauncher? browserLauncher = null,
        ILogger? logger = null)
    {
        _settings = settings;
        _httpClient = httpClient;
        // The default launcher is used when none is injected; tests can pass their own to avoid
        // opening a browser.
        _browserLauncher = browserLauncher ?? new DefaultBrowserLauncher();
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<PortalLauncher>();
    }

    /// <summary>
    /// Authenticates with the Clerk session JWT, requests the portal URL, and launches the default
    /// browser. Never logs the returned URL.
    /// </summary>
    public async Task LaunchAsync(string clerkAccessToken, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(clerkAccessToken))
        {
            throw new ArgumentException("clerkAccessToken is required.", nameof(clerkAccessToken));
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_settings.WorkerUrl}/portal-url");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clerkAccessToken);
        // Only this fixed message is logged; the token and the returned URL never reach the log.
        _logger.Information("Requesting portal URL from Worker.");

        // The caller's token cancels both the request and the body read.
        using var res = await _httpClient.SendAsync(req, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // Failures throw InvalidOperationException for every case, so callers cannot tell HTTP
            // errors from bad payloads by type.
            throw new InvalidOperationException($"Worker returned {(int)res.StatusCode} on /portal-url: {body}");
        }

        string? url;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // GetProperty throws when "url" is missing, and GetString throws for a non-string
            // value; the catch below turns both into the same malformed-response error.
            url = doc.RootElement.GetProperty("url").GetString();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Worker /portal-url returned malformed JSON: {body}", ex);
        }

        // A JSON null or "" URL is rejected here, so the browser is never handed an empty target.
        if (string.IsNullOrEmpty(url))
        {
            throw new InvalidOperationException("Worker /portal-url returned an empty URL.");
        }

        _browserLauncher.Launch(url);
    }
}
