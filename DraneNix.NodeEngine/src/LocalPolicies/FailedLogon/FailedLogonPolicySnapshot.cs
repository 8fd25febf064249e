namespace DraneNix.NodeEngine.LocalPolicies.FailedLogon;

/// <summary>
/// The failed-logon lockout policy in effect for one account.
/// </summary>
public sealed record FailedLogonPolicySnapshot;
