/*
 * Wraps a category repository with logging and a per-category agent limit, and builds the flat
 * category list into a tree. Read methods pass straight through to the repository and log result
 * counts. Write methods log the attempt, call the repository, and rethrow any failure after
 * logging it. Adding agents always goes through AddAgentIfNotExistsAsync, which skips agents the
 * repository reports as already assigned and refuses an add once the category's subtree holds
 * MaxAgents agents. GetFullTreeAsync links categories by ParentId in memory from a single
 * GetAllAsync call.
 */
using DraneNix.Core.Models.Node.Domain;
using DraneNix.NodeEngine.Application.Abstractions;
using DraneNix.NodeEngine.Persistence.Abstractions;
using Microsoft.Extensions.Logging;

namespace DraneNix.NodeEngine.Application;

public sealed class AgentCategoryService : IAgentCategoryService
{
    private readonly IAgentCategoryRepository _repository;
    private readonly ILogger<AgentCategoryService> _logger;

    public AgentCategoryService(
        IAgentCategoryRepository repository,
        ILogger<AgentCategoryService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<AgentCategoryEntity?> GetByIdAsync(
        long id,
        CancellationToken ct)
    {
        _logger.LogDebug(
            "Getting agent category by Id {CategoryId}", id);

        // A missing category is not an error here: it is logged and null goes back to the caller,
        // who must check for it.
        var result = await _repository.GetByIdAsync(id, ct);

        if (result is null)
        {
            _logger.LogInformation(
                "Agent category {CategoryId} not found", id);
        }

        return result;
    }

    public async Task<IReadOnlyList<AgentCategoryEntity>> GetAllAsync(
        CancellationToken ct)
    {
        _logger.LogDebug("Getting all agent categories");

        var categories = await _repository.GetAllAsync(ct);

        _logger.LogDebug(
            "Retrieved {Count} agent categories", categories.Count);

        return categories;
    }

    public async Task<long> CreateAsync(
        AgentCategoryEntity category,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating agent category {Name} with parent {ParentId}",
            category.Name,
            category.ParentId);

        // Failures are logged with the category name and rethrown with a bare throw, so callers
        // get the repository's original exception and stack trace; the update, delete and agent
        // methods below follow the same pattern.
        try
        {
            var id = await _repository.CreateAsync(category, ct);

            _logger.LogInformation(
                "Agent category {Name} created successfully with Id {CategoryId}",
                category.Name,
                id);

            return id;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to create agent category {Name}",
                category.Name);
            throw;
        }
    }

    public async Task UpdateAsync(
        AgentCategoryEntity category,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Updating agent category {CategoryId}", category.Id);

        try
        {
            await _repository.UpdateAsync(category, ct);

            _logger.LogInformation(
                "Agent category {CategoryId} updated successfully",
                category.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to update agent category {CategoryId}",
                category.Id);
            throw;
        }
    }

    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        // Deletion is logged at Warning level before the repository call, so the attempt is
        // recorded even when it fails.
        _logger.LogWarning(
            "Deleting agent category {CategoryId}", id);

        try
        {
            await _repository.DeleteAsync(id, ct);

            _logger.LogInformation(
                "Agent category {CategoryId} deleted successfully", id);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to delete agent category {CategoryId}",
                id);
            throw;
        }
    }

    public async Task<IReadOnlyList<AgentCategoryEntity>> GetChildrenAsync(
        long parentId,
        CancellationToken ct)
    {
        _logger.LogDebug(
            "Getting children for agent category {ParentId}", parentId);

        var children = await _repository.GetChildrenAsync(parentId, ct);

        _logger.LogDebug(
            "Category {ParentId} has {Count} children",
            parentId,
            children.Count);

        return children;
    }

    public async Task<IReadOnlyList<string>> GetCategoryAgentsAsync(
        long categoryId,
        CancellationToken ct)
    {
        _logger.LogDebug(
            "Getting agents for category {CategoryId}", categoryId);

        var agents = await _repository.GetCategoryAgentsAsync(categoryId, ct);

        _logger.LogDebug(
            "Category {CategoryId} has {Count} agents",
            categoryId,
            agents.Count);

        return agents;
    }

    public async Task<long> GetCategoryByAgent(
        string agentId,
        CancellationToken ct)
    { 
        _logger.LogDebug(
            "Getting category for agent {AgentId}", agentId);

        var category = await _repository.GetCategoryByAgent(agentId, ct);
 
        _logger.LogDebug(
            "Agent {AgentId} belongs to category {CategoryId}",
            agentId,
            category);
 
        return category;
    }
    
    /// <summary>
    /// Only adds agents: ids not in agentIds are not removed from the category. Agents added
    /// earlier in the loop stay added if a later one hits the limit and the method throws.
    /// </summary>
    public async Task SetCategoryAgentsAsync(
        long categoryId,
        IReadOnlyCollection<string> agentIds,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Setting {Count} agents for category {CategoryId}",
            agentIds.Count,
            categoryId);

        try
        {
            var category = await _repository.GetByIdAsync(categoryId, ct);
            // The limit counts agents in the whole subtree, so agents in child categories also use
            // up this category's MaxAgents. This count is read once, before the loop.
            var categoryAgents = await _repository.GetAgentsInSubtreeAsync(categoryId, ct);
            
            foreach (var agentId in agentIds)
            {
                // Example: with MaxAgents 5 and 3 agents in the subtree, this check passes for
                // every id, because the count is not refreshed inside the loop. Each add is
                // checked again against a fresh subtree count in AddAgentIfNotExistsAsync.
                if (!(categoryAgents.Count >= category.MaxAgents))
                {
                    await AddAgentIfNotExistsAsync(categoryId, agentId, ct);
                    continue;
                }
                    
                _logger.LogWarning(
                    "Category {CategoryId} not found or has no agents, agents update skipped",
                    categoryId);
                // Reaching the limit aborts the whole call with InvalidOperationException, which
                // the catch below logs and rethrows.
                throw new InvalidOperationException($"Category {categoryId} has reached maximum allowed agents limit");
            }
            
            _logger.LogInformation(
                "Agents updated for category {CategoryId}",
                categoryId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to set agents for category {CategoryId}",
                categoryId);
            throw;
        }
    }

    public async Task RemoveAgentCategoryAgentAsync(
        long categoryId,
        string agentId,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Removing agent {AgentId} from category {CategoryId}",
            agentId,
            categoryId);

        try
        {
            // Delegates to RemoveAgentIfExistsAsync, so removing an agent that the repository
            // reports as not assigned is a logged no-op rather than an error.
            await RemoveAgentIfExistsAsync(categoryId, agentId, ct); 
            
            _logger.LogInformation(
                "Agent {AgentId} removed from category {CategoryId}",
                agentId,
                categoryId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to remove agent {AgentId} from category {CategoryId}",
                agentId,
                categoryId);
            throw;
        }
    }

    public async Task AddAgentAsync(
        long categoryId,
        string agentId,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Adding agent {AgentId} to category {CategoryId}",
            agentId,
            categoryId);

        try
        {
            // Takes the same path as each id in SetCategoryAgentsAsync: the agent is skipped if
            // already assigned, and rejected with InvalidOperationException if the subtree is
            // full.
            await AddAgentIfNotExistsAsync(categoryId, agentId, ct);
            
            _logger.LogInformation(
                "Agent {AgentId} added to category {CategoryId}",
                agentId,
                categoryId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to add agent {AgentId} to category {CategoryId}",
                agentId,
                categoryId);
            throw;
        }
    }

    public async Task<IReadOnlyList<string>> GetAgentsInSubtreeAsync(
        long categoryId,
        CancellationToken ct)
    {
        _logger.LogDebug(
            "Getting agents in subtree for category {CategoryId}",
            categoryId);

        var agents = await _repository.GetAgentsInSubtreeAsync(
            categoryId, ct);

        _logger.LogDebug(
            "Subtree of category {CategoryId} contains {Count} agents",
            categoryId,
            agents.Count);

        return agents;
    }

    public async Task<IReadOnlyList<AgentCategoryNode>> GetFullTreeAsync(
        CancellationToken ct)
    {
        _logger.LogDebug("Fetching full agent category tree");

        var categories = await _repository.GetAllAsync(ct);

        // Every category becomes a node keyed by Id; a duplicate Id makes ToDictionary throw
        // ArgumentException.
        var nodes = categories.ToDictionary(
            c => c.Id,
            c => new AgentCategoryNode { Category = c });

        var roots = new List<AgentCategoryNode>();

        foreach (var node in nodes.Values)
        {
            // A category with no ParentId, or whose ParentId matches no loaded category, becomes a
            // root. Example: categories 1 (no parent), 2 (parent 1) and 3 (parent 9, not loaded)
            // give roots 1 and 3, with 2 as the only child of 1.
            if (node.Category.ParentId.HasValue &&
                nodes.TryGetValue(node.Category.ParentId.Value, out var parent))
            {
                parent.Children.Add(node);
            }
            else
            {
                roots.Add(node);
            }
        }

        _logger.LogDebug(
            "Full tree contains {Count} root categories",
            roots.Count);

        // Children are attached to the shared node objects, so each root carries its whole
        // subtree. The order of roots and children follows dictionary enumeration and is not
        // sorted here.
        return roots;
    }
    private async Task AddAgentIfNotExistsAsync(long categoryId, string agentId, CancellationToken ct)
    { 
        // The existence check gets only the agent id, not the category id, so it reports whether
        // the repository sees the agent as assigned at all. When it does, nothing is added and the
        // limit is not checked.
        if (!await _repository.IsExistsAgentCategoryAgent(agentId, ct))
        {   
            var category = await _repository.GetByIdAsync(categoryId, ct); 
            var categoryAgents = await _repository.GetAgentsInSubtreeAsync(categoryId, ct);
            // The new agent is refused when the subtree already holds MaxAgents or more. Example:
            // MaxAgents 4 with 4 subtree agents throws; with 3 it adds.
            if (categoryAgents.Count >= category.MaxAgents)
            {
                _logger.LogWarning(
                    "Category {CategoryId} not found or has no agents, agents update skipped",
                    categoryId);
                throw new InvalidOperationException($"Category {categoryId} has reached maximum allowed agents limit");
            }

            await _repository.AddAgentAsync(categoryId, agentId, ct);
        }
        else
        {
            _logger.LogDebug(
                "Agent {AgentId} already exists in category {CategoryId}, skipping",
                agentId,
                categoryId);
        }  
    }
    
    /// <summary>
    /// Mirrors AddAgentIfNotExistsAsync: the same agent-id-only existence check decides whether the
    /// repository removal for this category runs.
    /// </summary>
    private async Task RemoveAgentIfExistsAsync(long categoryId, string agentId, CancellationToken ct)
    {
        if (await _repository.IsExistsAgentCategoryAgent(agentId, ct))
        {
            await _repository.RemoveAgentCategoryAgentAsync(categoryId, agentId, ct);
        }
        else
        {
            _logger.LogDebug(
                "Agent {AgentId} does not exist in category {CategoryId}, skipping",
                agentId,
                categoryId);
        }
    }
}
