namespace DraneNix.Mesh.Agent.Services.Abstractions;

/// <summary>
/// WSL compliance of an agent against the expected configuration.
/// </summary>
public sealed record AgentWslComplianceReport;
