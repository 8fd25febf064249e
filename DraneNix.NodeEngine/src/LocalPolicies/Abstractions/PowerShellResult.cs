namespace DraneNix.NodeEngine.LocalPolicies.Abstractions;

/// <summary>
/// The result of one PowerShell script run.
/// </summary>
public sealed record PowerShellResult;
