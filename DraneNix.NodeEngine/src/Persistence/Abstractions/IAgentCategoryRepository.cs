/*
 * Storage for agent categories, keyed by long ids and arranged as parents and children, and for
 * links between categories and agent ids held as strings.
 */
using DraneNix.Core.Models.Node.Domain;

namespace DraneNix.NodeEngine.Persistence.Abstractions;
public interface IAgentCategoryRepository
{
    Task<AgentCategoryEntity?> GetByIdAsync(long id, CancellationToken ct);
    Task<IReadOnlyList<AgentCategoryEntity>> GetAllAsync(CancellationToken ct);
    Task<long> CreateAsync(AgentCategoryEntity category, CancellationToken ct);
    Task UpdateAsync(AgentCategoryEntity category, CancellationToken ct);
    Task DeleteAsync(long id, CancellationToken ct);
    Task<IReadOnlyList<AgentCategoryEntity>> GetChildrenAsync(long parentId, CancellationToken ct);

    Task<IReadOnlyList<string>> GetCategoryAgentsAsync(long categoryId, CancellationToken ct);
    /// <summary>
    /// Returns a plain long, not a nullable one, so the result itself cannot signal a missing
    /// agent; IsExistsAgentCategoryAgent gives a separate yes-or-no check.
    /// </summary>
    Task<long> GetCategoryByAgent(string agentId, CancellationToken ct);
    Task<bool> IsExistsAgentCategoryAgent(string agentId, CancellationToken ct);
    /// <summary>
    /// Takes the full agent set for a category in one collection, alongside the single-agent
    /// AddAgentAsync and RemoveAgentCategoryAgentAsync.
    /// </summary>
    Task SetCategoryAgentsAsync(long categoryId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task RemoveAgentCategoryAgentAsync(long categoryId, string agentId, CancellationToken ct);
    Task AddAgentAsync(long categoryId, string agentId, CancellationToken ct);

    Task<IReadOnlyList<string>> GetAgentsInSubtreeAsync(long categoryId, CancellationToken ct);
}
