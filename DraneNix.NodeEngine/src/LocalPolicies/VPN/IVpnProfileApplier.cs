/*
 * Applies or removes a VPN profile from its definition, with applying returning a result object.
 * VpnScope names two scopes, Device and User.
 */
using Microsoft.Win32;
using System.Security.Cryptography;

namespace DraneNix.NodeEngine.LocalPolicies.VPN;

public interface IVpnProfileApplier
{
    Task<VpnApplyResult> ApplyAsync( VpnProfileDefinition profile, CancellationToken cancellationToken );
    Task RemoveIfExistsAsync( VpnProfileDefinition profile, CancellationToken cancellationToken );
}

public enum VpnScope
{
    Device,
    User
}
