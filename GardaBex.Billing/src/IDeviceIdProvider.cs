namespace GardaBex.Billing;

/// <summary>
/// The desktop client's persisted device identity, sent to the Worker as <c>X-Device-Id</c>.
/// </summary>
public interface IDeviceIdProvider
{
    /// <summary>Returns the persisted device id, generating and persisting a fresh id if none exists, or <c>null</c> if it cannot be obtained.</summary>
    Task<string?> GetDeviceIdAsync(CancellationToken ct = default);
}
