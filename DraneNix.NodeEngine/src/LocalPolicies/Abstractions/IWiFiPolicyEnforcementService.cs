/*
 * Two asynchronous entry points for Wi-Fi policy enforcement: one for the machine, with no
 * identifier, and one for a single user's SID.
 */
using System.Security.Principal;

namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;

public interface IWiFiPolicyEnforcementService
{
    Task ApplyForMachineAsync(CancellationToken cancellationToken);
    Task ApplyForUserAsync(SecurityIdentifier sid, CancellationToken cancellationToken);
}
