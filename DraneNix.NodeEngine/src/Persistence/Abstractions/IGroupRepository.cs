/*
 * Storage operations on groups: lookups, writes, member users, hierarchy and agent links. These
 * match the group service's operations, plus SetChildGroupAsync for linking one child at a time.
 * Groups use Guid ids, agents use string ids, and every call takes a CancellationToken.
 */
using DraneNix.Core.Models.User.Domain;

namespace DraneNix.NodeEngine.Persistence.Abstractions;
public interface IGroupRepository
{
    Task<GroupEntity?> GetByIdAsync(Guid id, CancellationToken ct);
    Task<GroupEntity?> GetBySidAsync(string sid, CancellationToken ct);
    Task<GroupEntity?> GetBySamAccountNameAsync(string samAccountName, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetAllAsync(CancellationToken ct);

    /// <summary>
    /// Takes only the entity and returns the new Guid, with no parent argument, unlike the
    /// service's CreateAsync.
    /// </summary>
    Task<Guid> CreateAsync(GroupEntity group, CancellationToken ct);
    Task UpdateAsync(GroupEntity group, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);

    // Users per group
    Task<IReadOnlyList<UserEntity>> GetGroupUsersAsync(Guid groupId, CancellationToken ct);

    // Hierarchy
    Task<IReadOnlyList<GroupEntity>> GetChildGroupsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetParentGroupsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<GroupNode>> GetFullTreeAsync(CancellationToken ct);
    Task SetChildGroupsAsync(Guid groupId, IReadOnlyCollection<Guid> childIds, CancellationToken ct);
    /// <summary>
    /// Links a single child to a group, while SetChildGroupsAsync takes the group's whole child set
    /// in one call.
    /// </summary>
    Task SetChildGroupAsync(Guid groupId, Guid childId, CancellationToken ct);
    Task<IReadOnlyList<GroupNode>> GetFullTreeByCategoryIdAsync(Guid categoryId, CancellationToken ct);
    
    // Agents per group
    Task<IReadOnlyList<string>> GetGroupAgentsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetGroupsAgentsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct);
    Task SetGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task SetGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
    Task<bool> HasGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
    Task<bool> HasGroupAsync(Guid groupId, CancellationToken ct);
    /// <summary>
    /// Returns a list of Guids for a list of ids, in place of the one bool per call that
    /// HasGroupAsync gives.
    /// </summary>
    Task<IReadOnlyList<Guid>> HasGroupsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct);
    /// <summary>
    /// Needs only the group id, while the two calls below name the agents to remove.
    /// </summary>
    Task DeleteAllGroupAgentAsync(Guid groupId, CancellationToken ct);
    Task DeleteGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task DeleteGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
}
