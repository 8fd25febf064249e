/*
 * Storage operations on users: lookup, create, update and delete, account toggles, group
 * membership, and user-agent links that carry a SID. Users and groups use Guid ids, agents use
 * string ids, and every call takes a CancellationToken.
 */
using DraneNix.Core.Models.User.Domain;

namespace DraneNix.NodeEngine.Persistence.Abstractions;
public interface IUserRepository
{
    Task<UserEntity?> GetByIdAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Returns only a nullable Guid, so null is a possible result and loading the record needs
    /// GetByIdAsync.
    /// </summary>
    Task<Guid?> GetBySamAccountName(string samAccountName, CancellationToken ct);
    Task<IReadOnlyList<UserEntity>> GetAllAsync(CancellationToken ct);
    Task<Guid> CreateAsync(UserEntity user, CancellationToken ct);
    Task UpdateAsync(UserEntity user, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);

    // toggles
    Task SetUserEnabled(Guid userId, bool enabled, CancellationToken ct);
    Task SetUserLocked(Guid userId, bool locked, CancellationToken ct);
    Task SetUserAccountExpirationDateAsync(Guid userId, DateTime expirationDate, CancellationToken ct);
    /// <summary>
    /// Takes no date, unlike SetUserAccountExpirationDateAsync, so the time written is chosen by
    /// the implementation.
    /// </summary>
    Task UpdatePasswordChangeDateAsync(Guid userId, CancellationToken ct);
    Task SetDeletedAtAsync(Guid userId, CancellationToken ct);

    // Groups
    Task<IReadOnlyList<GroupEntity>> GetUserGroupsAsync(Guid userId, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetUserEffectiveGroupsAsync(Guid userId, CancellationToken ct);
    Task SetUserGroupsAsync(Guid userId, IReadOnlyCollection<Guid> groupIds, CancellationToken ct);

    // Agents
    Task<IReadOnlyList<string>> GetUserAgentsAsync(Guid userId, CancellationToken ct);
    Task<bool> HasUserAgentAsync(Guid userId, string agentId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetUserEffectiveAgentsAsync(Guid userId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetAllSidsById(Guid userId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetAllSidsByUserIdAndAgentId(Guid userId, string agentId, CancellationToken ct);
    Task SetUserAgentsAsync(Guid userId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    /// <summary>
    /// Sets one user-agent link together with its SID; UpdateUserAgentAsync takes the same three
    /// values.
    /// </summary>
    Task SetUserAgentAsync(Guid userId, string agentId, string userSid, CancellationToken ct);
    Task UpdateUserAgentAsync(Guid userId, string agentId, string userSid, CancellationToken ct);
    Task RemoveUserFromGroupAsync(Guid userId, Guid groupId, CancellationToken ct);
    Task DeleteUserAgentAsync(Guid userId, string agentId, CancellationToken ct);
    /// <summary>
    /// Looks up the user behind an agent-side SID; the SID and the agent id together form the
    /// lookup key.
    /// </summary>
    Task<Guid> GetUserIdByUserSidAndAgentId(string userSid, string agentId, CancellationToken ct);
}
