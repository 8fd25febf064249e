/*
 * Returns the effective Wi-Fi policy for one SID synchronously; its result type is what the
 * applicator takes.
 */
using DraneNix.NodeEngine.LocalPolicies.WiFi;
using System.Security.Principal;

namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;

public interface IWiFiPolicyReader
{
    EffectiveWiFiPolicy ReadEffectivePolicy(SecurityIdentifier sid);
}
