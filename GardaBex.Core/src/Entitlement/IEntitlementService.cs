namespace GardaBex.Core.Entitlement;

/// <summary>
/// Entitlement surface for code that reads the current state.
/// </summary>
public interface IEntitlementService
{
    /// <summary>Returns the current evaluated entitlement state.</summary>
    EntitlementState Current { get; }

    /// <summary>Returns the capabilities implied by the current evaluated state.</summary>
    Capabilities Capabilities { get; }

    /// <summary>Raised when the evaluated state changes.</summary>
    event EventHandler Changed;

    /// <summary>Re-runs the evaluation.</summary>
    void Reevaluate();
}
