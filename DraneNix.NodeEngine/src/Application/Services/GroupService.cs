/*
 * Serves group lookups by Guid, SID or SAM account name, group hierarchy queries and
 * group-to-agent links by passing each call to IGroupRepository and logging before and after it.
 * The service holds no state beyond the injected repository and logger. Writes and existence
 * checks run inside try/catch blocks that log the error and rethrow with a bare throw, so callers
 * still get the original exception and stack trace. Plain reads have no such block and let
 * repository exceptions pass unlogged. System.IO is imported for InvalidDataException.
 */
using System.IO;
using DraneNix.Core.Models.User;
using DraneNix.Core.Models.User.Domain;
using DraneNix.NodeEngine.Application.Abstractions;
using DraneNix.NodeEngine.Persistence.Abstractions;
using Microsoft.Extensions.Logging;

namespace DraneNix.NodeEngine.Application.Services
{
    public class GroupService : IGroupService
    {
        /// <summary>
        /// Sole data source: every method delegates here and nothing is cached, so each call
        /// reaches the repository.
        /// </summary>
        private readonly IGroupRepository _repository;
        private readonly ILogger<GroupService> _logger;

        /// <summary>
        /// Both dependencies are stored as given with no null checks; a null one only fails when a
        /// method first uses it.
        /// </summary>
        public GroupService(IGroupRepository repository, ILogger<GroupService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// A missing group is not an error here: a null from the repository is logged at
        /// Information level and returned unchanged, so callers must handle null.
        /// </summary>
        public async Task<GroupEntity?> GetByIdAsync(Guid id, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting group by Id {GroupId}", id);
            var group = await _repository.GetByIdAsync(id, ct);
            if (group == null) _logger.LogInformation("Group {GroupId} not found", id);
            return group;
        }

        public async Task<GroupEntity?> GetBySidAsync(string sid, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting group by SID {Sid}", sid);
            var group = await _repository.GetBySidAsync(sid, ct);
            if (group == null) _logger.LogInformation("Group with SID {Sid} not found", sid);
            return group;
        }

        /// <summary>
        /// Same not-found handling as the other lookups; this name lacks the Async suffix although
        /// the method is awaitable.
        /// </summary>
        public async Task<GroupEntity?> GetBySamAccountName(string samAccountName, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting group by SamAccountName {SamAccountName}", samAccountName);
            var group = await _repository.GetBySamAccountNameAsync(samAccountName, ct);
            if (group == null) _logger.LogInformation("Group with SamAccountName {SamAccountName} not found", samAccountName);
            return group;
        }

        public async Task<IReadOnlyList<GroupEntity>> GetAllAsync(CancellationToken ct = default)
        {
            _logger.LogDebug("Getting all groups");
            var groups = await _repository.GetAllAsync(ct);
            _logger.LogDebug("Retrieved {Count} groups", groups.Count);
            return groups;
        }

        /// <summary>
        /// Creates the group first and only afterwards links it under the parent. The returned
        /// value is the repository's Guid, while the link is made with group.Id, not with that
        /// returned value.
        /// </summary>
        public async Task<Guid> CreateAsync(GroupEntity group, string parentId, CancellationToken ct = default)
        {
            _logger.LogInformation("Creating group {GroupId}", group.Id);
            try
            {
                var groupId = await _repository.CreateAsync(group, ct);
                // A null or empty parentId skips linking entirely; a whitespace or malformed
                // string passes this check and makes Guid.Parse throw FormatException.
                if (!string.IsNullOrEmpty(parentId))
                {
                    // These checks run after the repository create has been awaited, so when
                    // group.Id is null or parentId does not parse, the exception comes with the
                    // create already issued and nothing here removes that group.
                    var id = group.Id ?? throw  new InvalidDataException("GroupId connot be null");
                    await _repository.SetChildGroupAsync(Guid.Parse(parentId), id, ct);
                }

                _logger.LogInformation("Group {GroupId} created successfully", group.Id);
                return groupId;
            }
            catch (Exception ex)
            {
                // group.Id may be null in this message if no ID was ever set; the caught exception
                // is rethrown unchanged.
                _logger.LogError(ex, "Failed to create group {GroupId}", group.Id);
                throw;
            }
        }

        public async Task UpdateAsync(GroupEntity group, CancellationToken ct = default)
        {
            _logger.LogInformation("Updating group {GroupId}", group.Id);
            try
            {
                await _repository.UpdateAsync(group, ct);
                _logger.LogInformation("Group {GroupId} updated successfully", group.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update group {GroupId}", group.Id);
                throw;
            }
        }

        public async Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            // Deletion is announced at Warning level before the repository call, so each attempt
            // is recorded even when the minimum log level hides Information entries.
            _logger.LogWarning("Deleting group {GroupId}", id);
            try
            {
                await _repository.DeleteAsync(id, ct);
                _logger.LogInformation("Group {GroupId} deleted successfully", id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete group {GroupId}", id);
                throw;
            }
        }

        public async Task<IReadOnlyList<UserEntity>> GetGroupUsersAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting users for group {GroupId}", groupId);
            var users = await _repository.GetGroupUsersAsync(groupId, ct);
            _logger.LogDebug("Group {GroupId} has {Count} users", groupId, users.Count);
            return users;
        }

        public async Task<IReadOnlyList<GroupEntity>> GetChildGroupsAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting child groups for group {GroupId}", groupId);
            var children = await _repository.GetChildGroupsAsync(groupId, ct);
            _logger.LogDebug("Group {GroupId} has {Count} child groups", groupId, children.Count);
            return children;
        }

        public async Task<IReadOnlyList<GroupEntity>> GetParentGroupsAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting parent groups for group {GroupId}", groupId);
            var parents = await _repository.GetParentGroupsAsync(groupId, ct);
            _logger.LogDebug("Group {GroupId} has {Count} parent groups", groupId, parents.Count);
            return parents;
        }

        /// <summary>
        /// Unlike most methods here the token has no default, so callers must pass one; the tree is
        /// returned with no count logging and no error handling.
        /// </summary>
        public async Task<IReadOnlyList<GroupNode>> GetFullTreeAsync(CancellationToken ct)
        {
            _logger.LogDebug("Get full tree for group.");
            return await _repository.GetFullTreeAsync(ct);
        }

        public async Task<IReadOnlyList<GroupNode>> GetFullTreeByCategoryIdAsync(Guid categoryId, CancellationToken ct = default)
        {
            _logger.LogDebug("Get group tree of category {CategoryId}", categoryId);
            return await _repository.GetFullTreeByCategoryIdAsync(categoryId, ct);
        }

        /// <summary>
        /// childIds.Count is read in the log call before the try block, so a null collection throws
        /// NullReferenceException that this method does not log. What happens to existing children
        /// is left to the repository.
        /// </summary>
        public async Task SetChildGroupsAsync(Guid groupId, IReadOnlyCollection<Guid> childIds, CancellationToken ct = default)
        {
            _logger.LogInformation("Setting {Count} child groups for group {GroupId}", childIds.Count, groupId);
            try
            {
                await _repository.SetChildGroupsAsync(groupId, childIds, ct);
                _logger.LogInformation("Child groups updated for group {GroupId}", groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set child groups for group {GroupId}", groupId);
                throw;
            }
        }
        
        public async Task<IReadOnlyList<string>> GetGroupAgentsAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogDebug("Getting agents for group {GroupId}", groupId);
            var agents = await _repository.GetGroupAgentsAsync(groupId, ct);
            _logger.LogDebug("Group {GroupId} has {Count} agents", groupId, agents.Count);
            return agents;
        }

        /// <summary>
        /// Null or empty input returns a new empty list without calling the repository. Example: an
        /// empty list logs "No group IDs provided" and yields a result with Count 0.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetGroupsAgentsAsync(IReadOnlyList<Guid>? groupIds, CancellationToken ct = default)
        {
            if (groupIds == null || groupIds.Count == 0)
            {
                _logger.LogDebug("No group IDs provided");
                return new List<string>();
            }
            _logger.LogDebug("Getting agents for {Count} groups", groupIds.Count);
            var agents = await _repository.GetGroupsAgentsAsync(groupIds, ct);
            _logger.LogDebug("Found {Count} unique agents across {GroupCount} groups", agents.Count, groupIds.Count);
            return agents;
        }

        /// <summary>
        /// As in SetChildGroupsAsync, agentIds.Count is evaluated outside the try, so a null
        /// collection fails before any error is logged.
        /// </summary>
        public async Task SetGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct = default)
        {
            _logger.LogInformation("Setting {Count} agents for group {GroupId}", agentIds.Count, groupId);
            try
            {
                await _repository.SetGroupAgentsAsync(groupId, agentIds, ct);
                _logger.LogInformation("Agents updated for group {GroupId}", groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set agents for group {GroupId}", groupId);
                throw;
            }
        }
        
        public async Task SetGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct = default)
        {
            _logger.LogInformation("Set agent: {AgentId} for group {GroupId}", agentId, groupId);
            try
            {
                await _repository.SetGroupAgentAsync(groupId, agentId, ct);
                _logger.LogInformation("Agent updated for group {GroupId}", groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set agent for group {GroupId}", groupId);
                throw;
            }
        }

        /// <summary>
        /// A repository failure is logged and rethrown, not turned into false, so callers get
        /// either a real answer or the exception.
        /// </summary>
        public async Task<bool> HasGroupAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogDebug("Checking if group by GroupId: {GroupId} exists", groupId);
            try
            {
               var has = await _repository.HasGroupAsync(groupId, ct);
               _logger.LogDebug("Group by groupId: {GroupId} exists: {HasGroup}", groupId, has);
               return has;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check if group {GroupId} exists", groupId);
                throw;
            }
        }

        /// <summary>
        /// Unlike GetGroupsAgentsAsync, null input is rejected rather than treated as empty. The
        /// InvalidDataException is raised inside the try, so the catch logs it with a count of 0
        /// and rethrows it. An empty list still goes to the repository.
        /// </summary>
        public async Task<IReadOnlyList<Guid>> HasGroupsAsync(IReadOnlyList<Guid>? groupIds,
            CancellationToken ct = default)
        {
            _logger.LogDebug("Checking which groups exist from {Count} provided group IDs", groupIds?.Count ?? 0);
            try
            {
                if (groupIds == null) throw new InvalidDataException("GroupIds does not exists"); 
                // The log treats the returned Guids as the subset that exists. Example: 5 IDs
                // passed with 3 returned logs "Found 3 existing groups out of 5".
                var existingGroups = await _repository.HasGroupsAsync(groupIds, ct);
                _logger.LogDebug("Found {ExistingCount} existing groups out of {TotalCount}", 
                    existingGroups.Count, groupIds?.Count ?? 0);
                return existingGroups;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check existence for {Count} groups", groupIds?.Count ?? 0);
                throw;
            }
        }

        public async Task<bool> HasGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct = default)
        {
            _logger.LogDebug("Checking if group {GroupId} has agent {AgentId}", groupId, agentId);
            try
            {
                var has = await _repository.HasGroupAgentAsync(groupId, agentId, ct);
                _logger.LogDebug("Group {GroupId} has agent {AgentId}: {HasAgent}", groupId, agentId, has);
                return has;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check if group {GroupId} has agent {AgentId}", groupId, agentId);
                throw;
            }
        }
        
        /// <summary>
        /// The whole agentIds collection is passed as one structured log argument, so how the IDs
        /// appear in the log depends on how the provider renders collections.
        /// </summary>
        public async Task DeleteGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct = default)
        {
            _logger.LogInformation("Delete agents: {AgentIds} for group {GroupId}", agentIds, groupId);
            try
            {
                await _repository.DeleteGroupAgentsAsync(groupId, agentIds, ct);
                _logger.LogInformation("Agent Deleted for group {GroupId}", groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete agent for group {GroupId}", groupId);
                throw;
            }
        }
        
        public async Task DeleteGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct = default)
        {
            _logger.LogInformation("Deleting agent {AgentId} for group {GroupId}", agentId, groupId);
            try
            {
                await _repository.DeleteGroupAgentAsync(groupId, agentId, ct);
                _logger.LogInformation("Successfully deleted agent {AgentId} for group {GroupId}", agentId, groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete agent {AgentId} for group {GroupId}", agentId, groupId);
                throw;
            }
        }

        /// <summary>
        /// Clears all agent links of the group in one repository call without reading them first;
        /// the failure message is worded the same as in DeleteGroupAgentsAsync.
        /// </summary>
        public async Task DeleteAllGroupAgentAsync(Guid groupId, CancellationToken ct = default)
        {
            _logger.LogInformation("Delete agents for group {GroupId}", groupId);
            try
            {
                await _repository.DeleteAllGroupAgentAsync(groupId, ct);
                _logger.LogInformation("Agent delete for group {GroupId}", groupId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete agent for group {GroupId}", groupId);
                throw;
            }
        }
    }
}
