/*
 * Declares the asynchronous, cancellable operations an agent uses to manage WSL on its host. These
 * cover importing, unregistering and terminating named distributions, shutting down or updating
 * WSL itself, updating packages inside a distribution, and applying and reading global and
 * per-distribution configuration. It also reports status, the distribution list and activity log
 * entries, and builds a compliance report for a distribution.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraneNix.Mesh.Agent.Services.Abstractions;

public interface IWslAgentService
{
    Task ImportDistributionAsync(
        string distributionName,
        string installLocation,
        string packagePath,
        int version,
        CancellationToken ct);

    Task UnregisterDistributionAsync(string distributionName, CancellationToken ct);

    Task TerminateDistributionAsync(string distributionName, CancellationToken ct);

    Task ShutdownWslAsync(CancellationToken ct);

    Task UpdateWslEngineAsync(CancellationToken ct);

    Task UpdateDistributionPackagesAsync(string distributionName, CancellationToken ct);

    Task ApplyGlobalConfigAsync(AgentWslGlobalConfig config, CancellationToken ct);

    Task ApplyDistributionConfigAsync(string distributionName, AgentWslDistributionConfig config, CancellationToken ct);

    Task<AgentWslStatusInfo> GetWslStatusAsync(CancellationToken ct);

    Task<IReadOnlyList<AgentWslDistributionInfo>> GetDistributionsAsync(CancellationToken ct);

    Task<AgentWslConfigReadResult<AgentWslGlobalConfig>> GetGlobalConfigAsync(CancellationToken ct);

    Task<AgentWslConfigReadResult<AgentWslDistributionConfig>> GetDistributionConfigAsync(
        string distributionName,
        CancellationToken ct);

    /// <summary>
    /// maxEvents caps how many entries are requested, and a null logNameFilter requests no
    /// filtering by log name.
    /// </summary>
    Task<AgentWslActivityLogResult> GetActivityLogAsync(
        int maxEvents,
        string? logNameFilter,
        CancellationToken ct);

    /// <summary>
    /// Both expected configurations are nullable, so a report can be requested against global
    /// settings, distribution settings, both or neither.
    /// </summary>
    Task<AgentWslComplianceReport> GetComplianceReportAsync(
        string distributionName,
        AgentWslGlobalConfig? expectedGlobalConfig,
        AgentWslDistributionConfig? expectedDistributionConfig,
        CancellationToken ct);
}
