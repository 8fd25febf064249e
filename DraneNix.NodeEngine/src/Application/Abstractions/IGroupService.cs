/*
 * Application-level operations on groups: lookup by id, SID or SAM account name, create, update
 * and delete. It also covers three kinds of relation: member users, parent and child groups shaped
 * as a tree, and agent ids bound to a group. Groups and users are keyed by Guid, while agents are
 * keyed by plain strings. Every method is asynchronous and takes a CancellationToken.
 */
using DraneNix.Core.Models.User.Domain;

namespace DraneNix.NodeEngine.Application.Abstractions;

public interface IGroupService
{
    /// <summary>
    /// The nullable result means a lookup can come back empty, so callers must check for null
    /// before use.
    /// </summary>
    Task<GroupEntity?> GetByIdAsync(Guid id, CancellationToken ct);
    Task<GroupEntity?> GetBySidAsync(string sid, CancellationToken ct);
    Task<GroupEntity?> GetBySamAccountName(string samAccountName, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetAllAsync(CancellationToken ct);

    /// <summary>
    /// The parent id is a nullable string rather than a Guid, so a caller can pass null to create a
    /// group without naming a parent.
    /// </summary>
    Task<Guid> CreateAsync(GroupEntity group, string? parentId, CancellationToken ct);
    Task UpdateAsync(GroupEntity group, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);

    // Users per group
    Task<IReadOnlyList<UserEntity>> GetGroupUsersAsync(Guid groupId, CancellationToken ct);

    // Hierarchy
    Task<IReadOnlyList<GroupEntity>> GetChildGroupsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetParentGroupsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<GroupNode>> GetFullTreeAsync(CancellationToken ct);
    Task<IReadOnlyList<GroupNode>> GetFullTreeByCategoryIdAsync(Guid categoryId, CancellationToken ct);
    /// <summary>
    /// Takes the whole set of child ids for the group in one collection rather than one child per
    /// call.
    /// </summary>
    Task SetChildGroupsAsync(Guid groupId, IReadOnlyCollection<Guid> childIds, CancellationToken ct);

    // Agents per group
    Task<IReadOnlyList<string>> GetGroupAgentsAsync(Guid groupId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetGroupsAgentsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct);
    Task SetGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task SetGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
    Task<bool> HasGroupAsync(Guid groupId, CancellationToken ct);
    /// <summary>
    /// Unlike HasGroupAsync, this answers for many ids at once and returns ids rather than a bool.
    /// </summary>
    Task<IReadOnlyList<Guid>> HasGroupsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct);
    Task<bool> HasGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
    Task DeleteAllGroupAgentAsync(Guid groupId, CancellationToken ct);
    Task DeleteGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    Task DeleteGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct);
}
