namespace DraneNix.NodeEngine.LocalPolicies.VPN;

/// <summary>
/// One VPN profile to apply or remove.
/// </summary>
public sealed record VpnProfileDefinition;

/// <summary>
/// The outcome of applying one VPN profile.
/// </summary>
public sealed record VpnApplyResult;
