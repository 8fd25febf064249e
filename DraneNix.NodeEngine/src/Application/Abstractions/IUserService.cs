/*
 * Application-level operations on users: lookup, create, update and delete, plus account toggles
 * for enabled, locked, expiry and deletion time. It also covers SID queries and the user's links
 * to groups and agents. Agents are string ids, and a user-agent link can be set with a nullable
 * user SID. Every method takes a CancellationToken.
 */
using DraneNix.Core.Models.User.Domain;

namespace DraneNix.NodeEngine.Application.Abstractions;
public interface IUserService
{
    Task<UserEntity?> GetByIdAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Returns only the user's id, not the entity, so loading the full record needs a second
    /// GetByIdAsync call.
    /// </summary>
    Task<Guid?> GetBySamAccountName(string samAccountName, CancellationToken ct);
    Task<IReadOnlyList<UserEntity>> GetAllAsync(CancellationToken ct);
    Task<Guid> CreateAsync(UserEntity user, CancellationToken ct);
    Task UpdateAsync(UserEntity user, CancellationToken ct);
    Task DeleteAsync(Guid id, CancellationToken ct);

    // toggles
    Task SetUserEnabled(Guid id, bool enabled, CancellationToken ct);
    Task SetUserLocked(Guid id, bool locked, CancellationToken ct);
    /// <summary>
    /// Takes an explicit DateTime, while the deletion and password-change calls below take no time
    /// value.
    /// </summary>
    Task SetUserAccountExpirationDate(Guid id, DateTime expirationDate, CancellationToken ct);
    Task SetDeletedAtAsync(Guid id, CancellationToken ct);
    Task UpdatePasswordChangeDateAsync(Guid id, CancellationToken ct);
    Task<IReadOnlyList<string>> GetAllSidsById(Guid userId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetAllSidsByUserIdAndAgentId(Guid userId, string agentId, CancellationToken ct);

    // Groups relation
    Task<IReadOnlyList<GroupEntity>> GetUserGroupsAsync(Guid userId, CancellationToken ct);
    Task<IReadOnlyList<GroupEntity>> GetUserEffectiveGroupsAsync(Guid userId, CancellationToken ct);
    Task SetUserGroupsAsync(Guid userId, IReadOnlyCollection<Guid> groupIds, CancellationToken ct);
    Task RemoveUserFromGroup(Guid userId, Guid groupId, CancellationToken ct);

    // Agents relation
    Task<IReadOnlyList<string>> GetUserAgentsAsync(Guid userId, CancellationToken ct);
    Task<bool> HasUserAgentAsync(Guid userId, string agentId, CancellationToken ct);
    Task<IReadOnlyList<string>> GetUserEffectiveAgentsAsync(Guid userId, CancellationToken ct);
    Task SetUserAgentsAsync(Guid userId, IReadOnlyCollection<string> agentIds, CancellationToken ct);
    /// <summary>
    /// The SID is nullable here, so callers may link a user to an agent without passing one.
    /// </summary>
    Task SetUserAgentAsync(Guid userId, string agentId, string? userSid, CancellationToken ct);
    Task UpdateUserAgentAsync(Guid userId, string agentId, string? userSid, CancellationToken ct);
    Task DeleteUserAgentAsync(Guid userId, string agentId, CancellationToken ct);

    /// <summary>
    /// Maps an agent-side SID back to a user id; the SID and the agent id are both needed as the
    /// key.
    /// </summary>
    Task<Guid> GetUserIdByUserSidAndAgentIdAsync(string userSid, string agentId, CancellationToken ct);
}
