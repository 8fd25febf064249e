/*
 * Immutable records carry WSL status: raw status text, and each distribution's name, state,
 * version and default flag.
 */
using System.Buffers.Binary;

namespace DraneNix.Mesh.Agent.Services.Abstractions;

public sealed record AgentWslStatusInfo(
    string RawText);

public sealed record AgentWslDistributionInfo(
    string DistributionName,
    string State,
    int Version,
    bool IsDefault);
