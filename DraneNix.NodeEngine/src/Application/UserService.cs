/*
 * UserService is an application-layer wrapper around IUserRepository that adds logging to user
 * lookups, user and status changes, and group and agent assignments. Every method passes its
 * arguments and cancellation token to one repository method and returns its result unchanged.
 * Reads log at debug level. Most writes use a try/catch that logs the failure with the ids
 * involved and rethrows. The only state is the injected repository and logger, and the methods
 * need no particular call order.
 */
using DraneNix.Core.Models.User;
using DraneNix.Core.Models.User.Domain;
using DraneNix.NodeEngine.Application.Abstractions;
using DraneNix.NodeEngine.Persistence.Abstractions;
using Microsoft.Extensions.Logging;

namespace DraneNix.NodeEngine.Application;

/// <summary>
/// The primary constructor parameters are captured for the lifetime of the instance, so one
/// repository serves every call on this service.
/// </summary>
public class UserService(IUserRepository repository, ILogger<UserService> logger) : IUserService
{
    /// <summary>
    /// Returns the repository's entity or null. A miss is not an error here; it is logged and the
    /// caller must handle null.
    /// </summary>
    public async Task<UserEntity?> GetByIdAsync(Guid id, CancellationToken ct)
    {
        logger.LogDebug("Getting user by Id {UserId}", id);
        
        var result = await repository.GetByIdAsync(id, ct);
        
        // A missing user is logged at Information rather than Debug, so misses appear at the usual
        // production log level even when debug output is off.
        if (result == null)
        {
            logger.LogInformation("User {UserId} not found", id);
        }
        
        return result;
    }

    /// <summary>
    /// Unlike GetByIdAsync, a null result (no match for the SAM account name) is returned without
    /// any not-found log entry.
    /// </summary>
    public async Task<Guid?> GetBySamAccountName(string samAccountName, CancellationToken ct)
    {
        logger.LogDebug("Getting user by SAM account name {SamAccountName}", samAccountName);
        
        return await repository.GetBySamAccountName(samAccountName, ct);
    }

    public async Task<IReadOnlyList<UserEntity>> GetAllAsync(CancellationToken ct)
    {
        logger.LogDebug("Getting all users");

        var result = await repository.GetAllAsync(ct);

        // This reads Count from the repository's list, so a null list would throw
        // NullReferenceException here rather than being returned.
        logger.LogDebug("Retrieved {Count} users", result.Count);

        return result;
    }

    public async Task<Guid> CreateAsync(UserEntity user, CancellationToken ct)
    {
        // The log reads user.Id before the try block, so a null user throws here without reaching
        // the repository or the error log.
        logger.LogInformation("Creating user {UserId}", user.Id);

        try
        {
            var id = await repository.CreateAsync(user, ct);
            logger.LogInformation("User {UserId} created successfully", user.Id);
            // The returned id comes from the repository, while both log lines use user.Id from the
            // entity as it was passed in.
            return id;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create user {UserId}", user.Id);
            // Rethrowing with throw; keeps the original exception and stack trace, so callers see
            // the repository's own exception type. The service only adds the log entry.
            throw;
        }
    }

    public async Task UpdateAsync(UserEntity user, CancellationToken ct)
    {
        logger.LogInformation("Updating user {UserId}", user.Id);

        try
        {
            await repository.UpdateAsync(user, ct);
            logger.LogInformation("User {UserId} updated successfully", user.Id);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update user {UserId}", user.Id);
            throw;
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        // Deletion is logged at Warning before the attempt, so the entry exists even if the
        // repository call then fails.
        logger.LogWarning("Deleting user {UserId}", id);

        try
        {
            await repository.DeleteAsync(id, ct);
            logger.LogInformation("User {UserId} deleted successfully", id);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete user {UserId}", id);
            throw;
        }
    }

    /// <summary>
    /// Precondition: a user must be linked to this SID on this agent. This method never returns
    /// Guid.Empty to its callers.
    /// </summary>
    public async Task<Guid> GetUserIdByUserSidAndAgentIdAsync(string userSid, string agentId, CancellationToken ct)
    {
        logger.LogDebug("Getting userId by user sid: {UserSid} for Agent {AgentId}", userSid, agentId);

        var userId = await repository.GetUserIdByUserSidAndAgentId(userSid, agentId, ct);

        // The repository reports "no match" as Guid.Empty, and this method converts it into an
        // exception. For example, an unknown SID on a known agent logs a warning and then throws
        // InvalidOperationException, with both values in the message.
        if (userId == Guid.Empty)
        {
            logger.LogWarning("User not found for UserSid: {UserSid} and AgentId: {AgentId}", userSid, agentId);
            throw new InvalidOperationException($"User not found for UserSid: {userSid} and AgentId: {agentId}");
        }

        logger.LogDebug("Found userId: {UserId} for user sid: {UserSid}", userId, userSid);
        return userId;
    }

    // ---------- USER GROUPS ----------

    public async Task<IReadOnlyList<GroupEntity>> GetUserGroupsAsync(Guid userId, CancellationToken ct)
    {
        logger.LogDebug("Getting direct groups for user {UserId}", userId);

        // Direct and effective memberships come from two separate repository queries. This service
        // does not merge or compare them, so the difference between the lists is defined by the
        // repository.
        var result = await repository.GetUserGroupsAsync(userId, ct);

        logger.LogDebug("User {UserId} has {Count} direct groups", userId, result.Count);

        return result;
    }

    public async Task<IReadOnlyList<GroupEntity>> GetUserEffectiveGroupsAsync(Guid userId, CancellationToken ct)
    {
        logger.LogDebug("Getting effective groups for user {UserId}", userId);

        var result = await repository.GetUserEffectiveGroupsAsync(userId, ct);

        logger.LogDebug("User {UserId} has {Count} effective groups", userId, result.Count);

        return result;
    }

    /// <summary>
    /// groupIds.Count is read before the try, so a null collection throws outside the error
    /// logging. The collection is passed as a whole in a single repository call.
    /// </summary>
    public async Task SetUserGroupsAsync(Guid userId, IReadOnlyCollection<Guid> groupIds, CancellationToken ct)
    {
        logger.LogInformation("Setting {Count} groups for user {UserId}", groupIds.Count, userId);

        try
        {
            await repository.SetUserGroupsAsync(userId, groupIds, ct);
            logger.LogInformation("Groups updated for user {UserId}", userId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set groups for user {UserId}", userId);
            throw;
        }
    }

    public async Task RemoveUserFromGroup(Guid userId, Guid groupId, CancellationToken ct)
    {
        logger.LogInformation("Removing User {UserId} from {Group}", userId, groupId);

        try
        {
            await repository.RemoveUserFromGroupAsync(userId, groupId, ct);
            logger.LogInformation("User {UserId} removed from group {Group}", userId, groupId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to remove user {UserId} from group {Group}", userId, groupId);
            throw;
        }
    }

    // ---------- USER AGENTS ----------

    public async Task<IReadOnlyList<string>> GetUserAgentsAsync(Guid userId, CancellationToken ct)
    {
        logger.LogDebug("Getting direct agents for user {UserId}", userId);

        var result = await repository.GetUserAgentsAsync(userId, ct);

        logger.LogDebug("User {UserId} has {Count} direct agents", userId, result.Count);

        return result;
    }

    /// <summary>
    /// The boolean answer is also written to the debug log, so each membership check leaves a trace
    /// of its outcome at that level.
    /// </summary>
    public async Task<bool> HasUserAgentAsync(Guid userId, string agentId, CancellationToken ct)
    {
        logger.LogDebug("Checking if user {UserId} has agent {AgentId}", userId, agentId);

        var result = await repository.HasUserAgentAsync(userId, agentId, ct);

        logger.LogDebug("User {UserId} has agent {AgentId}: {HasAgent}", userId, agentId, result);

        return result;
    }

    public async Task<IReadOnlyList<string>> GetUserEffectiveAgentsAsync(Guid userId, CancellationToken ct)
    {
        logger.LogDebug("Getting effective agents for user {UserId}", userId);

        var result = await repository.GetUserEffectiveAgentsAsync(userId, ct);

        logger.LogDebug("User {UserId} has {Count} effective agents", userId, result.Count);

        return result;
    }
    
    /// <summary>
    /// Returns every SID the repository holds for this user across agents; the per-agent variant
    /// follows.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAllSidsById(Guid userId, CancellationToken ct)
    {
        logger.LogDebug("Getting all SIDs for user {UserId}", userId);

        var result = await repository.GetAllSidsById(userId, ct);

        logger.LogDebug("Found {Count} SIDs for user {UserId}", result.Count, userId);

        return result;
    }

    /// <summary>
    /// Narrows the SID lookup to one agent. The result is still a list, so a user may have more
    /// than one SID on the same agent.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAllSidsByUserIdAndAgentId(Guid userId, string agentId, CancellationToken ct)
    {
        logger.LogDebug("Getting SID for user {UserId} and agent {AgentId}", userId, agentId);

        var result = await repository.GetAllSidsByUserIdAndAgentId(userId, agentId, ct);

        logger.LogDebug("Found SID for user {UserId} and agent {AgentId}", userId, agentId);

        return result;
    }

    /// <summary>
    /// As with groups, agentIds.Count is read before the try block, so a null collection fails
    /// before any repository call or error log.
    /// </summary>
    public async Task SetUserAgentsAsync(Guid userId, IReadOnlyCollection<string> agentIds, CancellationToken ct)
    {
        logger.LogInformation("Setting {Count} agents for user {UserId}", agentIds.Count, userId);

        try
        {
            await repository.SetUserAgentsAsync(userId, agentIds, ct);
            logger.LogInformation("Agents updated for user {UserId}", userId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set agents for user {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Links a single agent with the user's SID on that agent, while SetUserAgentsAsync above
    /// passes only agent ids.
    /// </summary>
    public async Task SetUserAgentAsync(Guid userId, string agentId, string userSid, CancellationToken ct)
    {
        logger.LogInformation("Setting agent: {AgentId} for user {UserId}", agentId, userId);

        try
        {
            await repository.SetUserAgentAsync(userId, agentId, userSid, ct);
            logger.LogInformation("Agent updated for user {UserId}", userId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set agent for user {UserId}", userId);
            throw;
        }
    }

    public async Task UpdateUserAgentAsync(Guid userId, string agentId, string userSid, CancellationToken ct)
    {
        logger.LogInformation("Updating agent {AgentId} SID for user {UserId}", agentId, userId);

        try
        {
            // The cancellation check sits inside the try, so a token that is already cancelled
            // throws OperationCanceledException, is logged as an error and is rethrown without
            // touching the repository.
            ct.ThrowIfCancellationRequested();
            await repository.UpdateUserAgentAsync(userId, agentId, userSid, ct);
            logger.LogInformation("Successfully updated agent {AgentId} SID for user {UserId}", agentId, userId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update agent {AgentId} SID for user {UserId}", agentId, userId);
            throw;
        }
    }

    /// <summary>
    /// The enabled and locked flags are set by separate repository calls, so changing both takes
    /// two calls that the service does not combine.
    /// </summary>
    public async Task SetUserEnabled(Guid id, bool enabled, CancellationToken ct)
    {
        logger.LogInformation("Setting user {UserId} enabled status to {Enabled}", id, enabled);

        try
        {
            await repository.SetUserEnabled(id, enabled, ct);
            logger.LogInformation("User {UserId} enabled status set to {Enabled}", id, enabled);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set user {UserId} enabled status to {Enabled}", id, enabled);
            throw;
        }
    }

    public async Task SetUserLocked(Guid id, bool locked, CancellationToken ct)
    {
        logger.LogInformation("Setting user {UserId} locked status to {Locked}", id, locked);

        try
        {
            await repository.SetUserLocked(id, locked, ct);
            logger.LogInformation("User {UserId} locked status set to {Locked}", id, locked);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set user {UserId} locked status to {Locked}", id, locked);
            throw;
        }
    }

    /// <summary>
    /// The DateTime is passed through unchanged; any conversion or interpretation of its Kind
    /// happens outside this method.
    /// </summary>
    public async Task SetUserAccountExpirationDate(Guid id, DateTime expirationDate, CancellationToken ct)
    {
        logger.LogInformation("Setting user {UserId} expiration date to {ExpirationDate}", id, expirationDate);

        try
        {
            await repository.SetUserAccountExpirationDateAsync(id, expirationDate, ct);
            logger.LogInformation("User {UserId} expiration date set to {ExpirationDate}", id, expirationDate);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set user {UserId} expiration date to {ExpirationDate}", id, expirationDate);
            throw;
        }
    }

    /// <summary>
    /// Because this method is not async, the try only sees exceptions thrown synchronously while
    /// the repository call creates its task. A failure carried by the returned task reaches the
    /// caller without passing through this catch, and no success entry is logged.
    /// </summary>
    public Task UpdatePasswordChangeDateAsync(Guid id, CancellationToken ct)
    {
        logger.LogInformation("Updating last password change date for user {UserId} to current timestamp", id);

        try
        {
            return repository.UpdatePasswordChangeDateAsync(id, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update last password change date for user {UserId}", id);
            throw;
        }
    }

    /// <summary>
    /// The same non-async pattern applies here: only synchronous throws are logged by the catch,
    /// and the timestamp is set by the repository.
    /// </summary>
    public Task SetDeletedAtAsync(Guid id, CancellationToken ct)
    {
        logger.LogInformation("Setting deletedAt for user {UserId} to current timestamp", id);

        try
        {
            return repository.SetDeletedAtAsync(id, ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to set deletedAt for user {UserId}", id);
            throw;
        }
    }

    /// <summary>
    /// Unlike the other writes, a successful removal is logged at Debug, so it is invisible at
    /// Information level while failures are still logged as errors.
    /// </summary>
    public async Task DeleteUserAgentAsync(Guid userId, string agentId, CancellationToken ct)
    {
        logger.LogInformation("Deleting userAgent for UserId: {UserId} and AgentId: {AgentId}", userId, agentId);

        try
        {
            await repository.DeleteUserAgentAsync(userId, agentId, ct);
            logger.LogDebug("Successfully deleted userAgent for UserId: {UserId} and AgentId: {AgentId}", userId, agentId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete userAgent for UserId: {UserId} and AgentId: {AgentId}", userId, agentId);
            throw;
        }
    }
}
