/*
 * Declares the asynchronous contract for agent categories keyed by long IDs: reading, creating,
 * updating and deleting category entities, walking child categories and the full AgentCategoryNode
 * tree, and keeping the link between a category and agent string IDs, including agents gathered
 * from a whole subtree.
 */
using DraneNix.Core.Models.Node.Domain;

namespace DraneNix.NodeEngine.Application.Abstractions;

public interface IAgentCategoryService
{
    Task<AgentCategoryEntity?> GetByIdAsync(long id, CancellationToken ct);
    Task<IReadOnlyList<AgentCategoryEntity>> GetAllAsync(CancellationToken ct);
    Task<long> CreateAsync(AgentCategoryEntity category, CancellationToken ct);
    Task UpdateAsync(AgentCategoryEntity category, CancellationToken ct);
    Task DeleteAsync(long id, CancellationToken ct);
    Task<IReadOnlyList<AgentCategoryEntity>> GetChildrenAsync(long parentId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetCategoryAgentsAsync(long categoryId, CancellationToken ct);
    /// <summary>
    /// Returns a plain long, not a nullable one, so the signature has no null result for an agent
    /// without a category; that case is left to the implementation.
    /// </summary>
    Task<long> GetCategoryByAgent(string agentId, CancellationToken ct);
    Task SetCategoryAgentsAsync(long categoryId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task RemoveAgentCategoryAgentAsync(long categoryId, string agentId, CancellationToken ct);
    Task AddAgentAsync(long categoryId, string agentId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetAgentsInSubtreeAsync(long categoryId, CancellationToken ct);
    Task<IReadOnlyList<AgentCategoryNode>> GetFullTreeAsync(CancellationToken ct);
}
