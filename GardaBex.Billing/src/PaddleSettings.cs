namespace GardaBex.Billing;

/// <summary>
/// Minimal Paddle settings for the desktop billing surface: the Worker base URL.
/// </summary>
public sealed record PaddleSettings(string WorkerUrl);
