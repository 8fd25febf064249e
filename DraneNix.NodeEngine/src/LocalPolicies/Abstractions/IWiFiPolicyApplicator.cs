/*
 * Applies an already resolved Wi-Fi policy, of the same type the Wi-Fi policy reader returns.
 */
using DraneNix.NodeEngine.LocalPolicies.WiFi;

namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;

public interface IWiFiPolicyApplicator
{
    Task ApplyAsync(EffectiveWiFiPolicy policy, CancellationToken cancellationToken);
}
