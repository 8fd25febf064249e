/*
 * Reads a snapshot of the failed-logon policy in effect for one security identifier,
 * synchronously.
 */
using DraneNix.NodeEngine.LocalPolicies.FailedLogon;
using System.Security.Principal;

namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;
public interface IFailedLogonPolicyReader
{
    FailedLogonPolicySnapshot ReadEffectivePolicy(SecurityIdentifier sid);
}
