/*
 * Stores and reads users, their group memberships and their agent links in a MariaDB database
 * through the MySql.Data client. Every public method opens its own connection from the injected
 * factory and disposes it before returning, so calls share no connection or transaction. Guid keys
 * are always bound as 16-byte binary through GuidBinary.ToBytes. Writes that span several
 * statements run in one transaction: a helper locks the user or group row and checks its limit
 * before each insert, and any exception rolls back the whole call. Effective groups and agents are
 * resolved in SQL with a recursive walk up GroupHierarchy.
 */
using System.Data;
using MySql.Data.MySqlClient;
using DraneNix.Core.Models.User.Domain;
using DraneNix.NodeEngine.Persistence.Abstractions;
using DraneNix.Infrastructure.Persistence;

namespace DraneNix.NodeEngine.Persistence;

public sealed class MariaDBUserRepository : IUserRepository
{
    /// <summary>
    /// Supplies a fresh connection for each method call; the calling method disposes it with await
    /// using.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Turns a full Users row (SELECT *) into a UserEntity; used by GetByIdAsync and GetAllAsync.
    /// </summary>
    private readonly IPersistentEntityMapper<UserEntity> _entityMapper;
    /// <summary>
    /// Turns a full Groups row into a GroupEntity; only GetUserGroupsAsync uses it, since the
    /// effective-groups query returns just four columns.
    /// </summary>
    private readonly IPersistentEntityMapper<GroupEntity> _groupEntityMapper;
    
    public MariaDBUserRepository(
        IDbConnectionFactory connectionFactory,
        IPersistentEntityMapper<UserEntity> entityMapper,
        IPersistentEntityMapper<GroupEntity> groupEntityMapper)
    {
        _connectionFactory = connectionFactory;
        _entityMapper = entityMapper;
        _groupEntityMapper = groupEntityMapper;
    }
    
    /// <summary>
    /// Looks up one user by key and maps the whole row, returning null when no row matches.
    /// DeletedAt is not filtered here, so a user stamped by SetDeletedAtAsync is still returned,
    /// unlike in GetAllAsync.
    /// </summary>
    public async Task<UserEntity?> GetByIdAsync(
    Guid id,
    CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
            SELECT *
            FROM Users
            WHERE Id = @Id
            LIMIT 1;
            """;

        await using var cmd = new MySqlCommand(sql, conn);

        // Ids are stored as 16-byte binary, so the Guid goes through GuidBinary.ToBytes; every Id
        // and UserId parameter in this class is bound the same way so that keys compare equal.
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(id);

        await using var reader =
            await cmd.ExecuteReaderAsync(ct);

        // No row means no such user; the mapper is called only after a successful read.
        if (!await reader.ReadAsync(ct))
            return null;

        return _entityMapper.Map(reader);
    }

    /// <summary>
    /// Returns only the key of the first user with this SamAccountName, or null when none matches;
    /// the name is bound as a plain string with AddWithValue.
    /// </summary>
    public async Task<Guid?> GetBySamAccountName(string samAccountName,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           SELECT Id
                           FROM Users
                           WHERE SamAccountName = @SamAccountName
                           LIMIT 1
                           """;

        await using var cmd = new MySqlCommand(sql, conn);

        cmd.Parameters.AddWithValue("@SamAccountName", samAccountName);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        Guid? id = null;
        if (await reader.ReadAsync(ct))
        {
            id = reader.GetRequiredGuidBinary("Id");
        }

        return id;
    }
    /// <summary>
    /// Inserts every user column bound by FillUserParameters and returns the key the database
    /// reports through RETURNING Id. When user.Id is null, FillUserParameters generates a new Guid,
    /// so the returned value is how the caller learns the new key.
    /// </summary>
    public async Task<Guid> CreateAsync(UserEntity user, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           INSERT INTO Users (
                               Id, Name, SamAccountName, AccountType,
                               IsEnabled, IsLocked, AccountExpirationDate,
                               LastLogon, PasswordLastSet,
                               DisplayName, Description,
                               GivenName, MiddleName, Surname,
                               Email, TelephoneNumber,
                               HomeDirectory, ScriptPath,
                               EmployeeId,MaxAgents,MaxPolicies
                           )
                           VALUES (
                               @Id, @Name, @SamAccountName, @AccountType,
                               @IsEnabled, @IsLocked, @AccountExpirationDate,
                               @LastLogon, @PasswordLastSet,
                               @DisplayName, @Description,
                               @GivenName, @MiddleName, @Surname,
                               @Email, @TelephoneNumber,
                               @HomeDirectory, @ScriptPath,
                               @EmployeeId,@MaxAgents,@MaxPolicies
                           ) RETURNING Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        FillUserParameters(cmd, user);

        var result = await cmd.ExecuteScalarAsync(ct);

        // A null or DBNull scalar means no Id came back; this throws rather than returning
        // Guid.Empty.
        if (result is null || result == DBNull.Value)
            throw new InvalidOperationException("Failed to create user: no Id returned");

        // The returned Id is converted whether the driver hands it back as raw bytes or as text.
        return result is byte[] guidBytes
            ? new Guid(guidBytes)
            : Guid.Parse(result.ToString()!);
    }

    /// <summary>
    /// Overwrites every column that FillUserParameters binds with the entity's values; DeletedAt is
    /// not in the SET list and is left as it is. No error is raised when no row has the given Id.
    /// </summary>
    public async Task UpdateAsync(UserEntity user, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users
                           SET
                               Name = @Name,
                               SamAccountName = @SamAccountName,
                               AccountType = @AccountType,
                               IsEnabled = @IsEnabled,
                               IsLocked = @IsLocked,
                               AccountExpirationDate = @AccountExpirationDate,
                               LastLogon = @LastLogon,
                               PasswordLastSet = @PasswordLastSet,
                               DisplayName = @DisplayName,
                               Description = @Description,
                               GivenName = @GivenName,
                               MiddleName = @MiddleName,
                               Surname = @Surname,
                               Email = @Email,
                               TelephoneNumber = @TelephoneNumber,
                               HomeDirectory = @HomeDirectory,
                               ScriptPath = @ScriptPath,
                               EmployeeId = @EmployeeId,
                               MaxAgents = @MaxAgents,
                               MaxPolicies = @MaxPolicies

                           WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        // The same parameter set serves both INSERT and UPDATE, so a column added to one statement
        // must also be added to the other and to FillUserParameters.
        FillUserParameters(cmd, user);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes the Users row outright, unlike SetDeletedAtAsync, which only stamps DeletedAt and
    /// keeps the row.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           DELETE FROM Users WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(id);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Adds the user to each listed group it is not already in; memberships missing from groupIds
    /// are kept, so this method never removes a link. All inserts share one transaction, so if any
    /// group is missing or full, none of the new links from this call remain.
    /// </summary>
    public async Task SetUserGroupsAsync(
        Guid userId,
        IReadOnlyCollection<Guid> groupIds,
        CancellationToken ct)
    {
        // Duplicates are dropped first so that the same group is not checked and inserted twice;
        // for example [A, B, A] becomes [A, B]. An empty collection commits an empty transaction.
        var distinctGroupIds = groupIds.Distinct().ToArray();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            foreach (var groupId in distinctGroupIds)
            {
                // The existence check and the limit check run in the same transaction, so the
                // counts they read include links inserted earlier in this loop.
                var exists = await UserGroupExistsAsync(conn, tx, userId, groupId, ct);

                if (!exists)
                {
                    // The limit is checked only for new links, so a group already at its limit
                    // does not block a user who is already a member.
                    await EnsureGroupUserLimitAsync(conn, tx, groupId, ct);

                    const string insertSql = """
                                             INSERT INTO UserGroups (UserId, GroupId) VALUES (@UserId, @GroupId);
                                             """;

                    await using var insertCmd = new MySqlCommand(insertSql, conn, tx);
                    insertCmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                        GuidBinary.ToBytes(userId);
                    insertCmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value =
                        GuidBinary.ToBytes(groupId);

                    await insertCmd.ExecuteNonQueryAsync(ct);
                }
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            // Any failure, including the limit exceptions, rolls back the links inserted earlier
            // in the loop before the exception is rethrown.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Deletes one membership link; when the user is not in the group, nothing changes and no error
    /// is raised. Group limits are not consulted, because removing a link can only lower the count.
    /// </summary>
    public async Task RemoveUserFromGroupAsync(Guid userId, Guid groupId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = """
                           DELETE FROM UserGroups
                           WHERE UserId = @UserId AND GroupId = @GroupId;
                           """;

        var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);
        cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(groupId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns every user without a DeletedAt stamp, sorted by Name; an empty table yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<UserEntity>> GetAllAsync(CancellationToken ct)
    {
        var result = new List<UserEntity>();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           SELECT *
                           FROM Users
                           WHERE DeletedAt IS NULL 
                           ORDER BY Name;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            result.Add(_entityMapper.Map(reader));
        }

        return result;
    }

    /// <summary>
    /// Returns only the groups the user is linked to directly in UserGroups, mapped from full rows
    /// and sorted by name. Parent groups are not included; GetUserEffectiveGroupsAsync adds them.
    /// </summary>
    public async Task<IReadOnlyList<GroupEntity>> GetUserGroupsAsync(
        Guid userId,
        CancellationToken ct)
    {
        var result = new List<GroupEntity>();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           SELECT g.*
                           FROM Groups g
                           INNER JOIN UserGroups ug ON ug.GroupId = g.Id
                           WHERE ug.UserId = @UserId
                           ORDER BY g.Name;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            result.Add(_groupEntityMapper.Map(reader));
        }

        return result;
    }
    /// <summary>
    /// Binds all the user columns shared by CreateAsync and UpdateAsync. A null Id is replaced by
    /// Guid.NewGuid(), which becomes the new row's key in CreateAsync. AccountType is cast to byte,
    /// so the column holds the enum's numeric value.
    /// </summary>
    private static void FillUserParameters(MySqlCommand cmd, UserEntity user)
    {
        var id = user.Id ?? Guid.NewGuid();
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(id);
        cmd.Parameters.AddWithValue("@Name", user.Name);
        cmd.Parameters.AddWithValue("@SamAccountName", user.SamAccountName);
        cmd.Parameters.AddWithValue("@AccountType", (byte)user.AccountType);
        cmd.Parameters.AddWithValue("@IsEnabled", user.IsEnabled);
        cmd.Parameters.AddWithValue("@IsLocked", user.IsLocked);
        cmd.Parameters.AddWithValue("@AccountExpirationDate", user.AccountExpirationDate);
        cmd.Parameters.AddWithValue("@LastLogon", user.LastLogon);
        cmd.Parameters.AddWithValue("@PasswordLastSet", user.PasswordLastSet);
        cmd.Parameters.AddWithValue("@DisplayName", user.DisplayName);
        cmd.Parameters.AddWithValue("@Description", user.Description);
        cmd.Parameters.AddWithValue("@GivenName", user.GivenName);
        cmd.Parameters.AddWithValue("@MiddleName", user.MiddleName);
        cmd.Parameters.AddWithValue("@Surname", user.Surname);
        cmd.Parameters.AddWithValue("@Email", user.Email);
        cmd.Parameters.AddWithValue("@TelephoneNumber", user.TelephoneNumber);
        cmd.Parameters.AddWithValue("@HomeDirectory", user.HomeDirectory);
        cmd.Parameters.AddWithValue("@ScriptPath", user.ScriptPath);
        cmd.Parameters.AddWithValue("@EmployeeId", user.EmployeeId);
        cmd.Parameters.AddWithValue("@MaxAgents", user.MaxAgents);
        cmd.Parameters.AddWithValue("@MaxPolicies", user.MaxPolicies);
        
    }
       /// <summary>
       /// Returns the user's direct groups plus every ancestor group, one row per group, sorted by
       /// name. For example, a user in group C, where C's parent is B and B's parent is A, gets A,
       /// B and C.
       /// </summary>
       public async Task<IReadOnlyList<GroupEntity>> GetUserEffectiveGroupsAsync( Guid userId, CancellationToken ct)
    {
        var result = new List<GroupEntity>();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        // Starts from the groups the user belongs to directly and walks ChildGroupId to
        // ParentGroupId upward. The result is the direct groups plus every ancestor group. UNION
        // walks each group once, so a group reached by more than one path, or again through a
        // parent cycle, is neither repeated nor walked again.
        const string sql = """
                           WITH RECURSIVE GroupTree AS (
                               SELECT ug.GroupId
                               FROM UserGroups ug
                               WHERE ug.UserId = @UserId

                               UNION

                               SELECT gh.ParentGroupId
                               FROM GroupHierarchy gh
                               INNER JOIN GroupTree gt ON gt.GroupId = gh.ChildGroupId
                           )
                           SELECT DISTINCT g.Id, g.Name, g.DisplayName, g.Sid
                           FROM Groups g
                           INNER JOIN GroupTree gt ON gt.GroupId = g.Id
                           ORDER BY g.Name;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            // The query selects only these four columns, so they are read here rather than through
            // the full group mapper.
            result.Add(new GroupEntity
            {
                Id = reader.GetRequiredGuidBinary("Id"),
                Name = reader.GetNullableString("Name"),
                DisplayName = reader.GetNullableString("DisplayName"),
                Sid = reader.GetNullableString("Sid")
            });
        }

        return result;
    }

    /// <summary>
    /// Lists the agent IDs linked to the user directly in AgentUsers. Agents reached through group
    /// links are not included; GetUserEffectiveAgentsAsync adds them.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUserAgentsAsync(Guid userId, CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = """
                           SELECT AgentId
                           FROM AgentUsers
                           WHERE UserId = @UserId;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString("AgentId"));
        }

        return result;
    }

    /// <summary>
    /// True when at least one direct AgentUsers link exists for this user and agent; agents granted
    /// through groups do not count here.
    /// </summary>
    public async Task<bool> HasUserAgentAsync(Guid userId, string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = """
                           SELECT COUNT(*)
                           FROM AgentUsers
                           WHERE UserId = @UserId AND AgentId = @AgentId;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);
        cmd.Parameters.Add("@AgentId", MySqlDbType.String).Value = agentId;

        // COUNT(*) always yields one row, so the scalar is present, and Convert handles whatever
        // numeric type the driver returns for it.
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        return count > 0;
    }

    /// <summary>
    /// Returns each agent the user reaches either through a direct AgentUsers link or through
    /// AgentGroups on any group in the same recursive tree that GetUserEffectiveGroupsAsync walks.
    /// The inner UNION merges both sources, so an agent linked directly and also to the user's
    /// parent group is listed once. No ORDER BY is given, so the order of the result is not
    /// defined.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUserEffectiveAgentsAsync(Guid userId, CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = """
                           WITH RECURSIVE GroupTree AS (
                               SELECT ug.GroupId
                               FROM UserGroups ug
                               WHERE ug.UserId = @UserId

                               UNION

                               SELECT gh.ParentGroupId
                               FROM GroupHierarchy gh
                               INNER JOIN GroupTree gt ON gt.GroupId = gh.ChildGroupId
                           )
                           SELECT DISTINCT AgentId
                           FROM (
                               SELECT AgentId
                               FROM AgentUsers
                               WHERE UserId = @UserId

                               UNION

                               SELECT ag.AgentId
                               FROM AgentGroups ag
                               INNER JOIN GroupTree gt ON gt.GroupId = ag.GroupId
                           ) t;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString("AgentId"));
        }

        return result;
    }

    /// <summary>
    /// Lists the SID of every agent link the user has, across all agents; links without a SID are
    /// left out.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAllSidsById(Guid userId, CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        // No DISTINCT is used, so a SID that appears on links to several agents is returned once
        // per link.
        const string sql = """
                           SELECT Sid
                           FROM AgentUsers
                           WHERE UserId = @UserId;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            // Links written by SetUserAgentsAsync have no Sid; those rows are skipped.
            if (reader.IsDBNull("Sid"))
            {
                continue;
            }
            result.Add(reader.GetString("Sid"));
        }

        return result;

    }

    /// <summary>
    /// Finds which user a SID belongs to on one agent. Returns Guid.Empty when there is no link or
    /// its UserId is null. If several users share the SID on that agent, the first row the database
    /// returns wins, since no ORDER BY is given.
    /// </summary>
    public async Task<Guid> GetUserIdByUserSidAndAgentId(string userSid, string agentId,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           SELECT DISTINCT UserId
                           FROM AgentUsers
                           WHERE Sid = @UserSid AND AgentId = @AgentId
                           """;

        await using var cmd = new MySqlCommand(sql, conn);

        cmd.Parameters.AddWithValue("@UserSid", userSid);
        cmd.Parameters.AddWithValue("@AgentId", agentId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (await reader.ReadAsync(ct) &&
            !reader.IsDBNull("UserId"))
        {
            return reader.GetRequiredGuidBinary("UserId");
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Lists the distinct non-null SIDs the user has on one agent; an empty list means there is no
    /// link, or only links without a SID.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAllSidsByUserIdAndAgentId(Guid userId, string agentId,
        CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           SELECT DISTINCT Sid
                           FROM AgentUsers
                           WHERE UserId = @UserId AND AgentId = @AgentId
                           """;

        await using var cmd = new MySqlCommand(sql, conn);

        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);
        cmd.Parameters.AddWithValue("@AgentId", agentId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        
        // The ordinal is resolved once from the result schema, which is available before the first
        // ReadAsync, and then reused for every row.
        var sidOrdinal = reader.GetOrdinal("Sid");

        while (await reader.ReadAsync(ct))
        {
            if (reader.IsDBNull(sidOrdinal))
            {
                continue;
            }
            result.Add(reader.GetString(sidOrdinal));
        }

        return result;
    }


    /// <summary>
    /// Replaces the user's whole set of direct agent links with agentIds in one transaction: the
    /// user row is locked and checked against MaxAgents, every existing link is deleted, then one
    /// link is inserted per agent. The delete removes each old link together with its Sid, and the
    /// inserts write no Sid.
    /// </summary>
    public async Task SetUserAgentsAsync(
        Guid userId,
        IReadOnlyCollection<string> agentIds,
        CancellationToken ct)
    {
        // Blank or whitespace IDs are dropped and duplicates are removed with case-sensitive
        // comparison, so ["a", " ", "a", "A"] becomes ["a", "A"] and counts as 2 against the
        // limit.
        var distinctAgentIds = agentIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // FOR UPDATE locks the user row until commit or rollback, so two concurrent calls for
            // the same user run one after the other instead of interleaving their delete and
            // inserts.
            const string userExistsSql = """
                                         SELECT MaxAgents
                                         FROM Users
                                         WHERE Id = @UserId
                                         FOR UPDATE;
                                         """;

            await using (var cmd = new MySqlCommand(userExistsSql, conn, tx))
            {
                cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                    GuidBinary.ToBytes(userId);
                var result = await cmd.ExecuteScalarAsync(ct);
                // ExecuteScalarAsync yields null when no row matches, which means the user does
                // not exist. DBNull means the user exists with no MaxAgents, and then no limit is
                // applied.
                if (result == null)
                {
                    throw new InvalidOperationException($"Пользователь {userId} не найден.");
                }

                if (result != DBNull.Value)
                {
                    var maxAgents = Convert.ToInt32(result);

                    // The whole new set is compared, because the old links are about to be
                    // deleted: with MaxAgents 3, four IDs throw and three pass. With MaxAgents 0,
                    // any non-empty list is rejected.
                    if (distinctAgentIds.Length > maxAgents)
                    {
                        throw new InvalidOperationException(
                            $"Превышен лимит агентов у пользователя {userId}. " +
                            $"Передано: {distinctAgentIds.Length}, лимит: {maxAgents}.");
                    }
                }
            }

            // Reached only after the limit check passed. When no IDs are left after filtering,
            // this delete alone clears all of the user's direct links.
            const string deleteSql = "DELETE FROM AgentUsers WHERE UserId = @UserId;";

            await using (var cmd = new MySqlCommand(deleteSql, conn, tx))
            {
                cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                    GuidBinary.ToBytes(userId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            foreach (var agentId in distinctAgentIds)
            {
                const string insertSql = """
                                         INSERT INTO AgentUsers (AgentId, UserId) VALUES (@AgentId, @UserId);
                                         """;

                await using var cmd = new MySqlCommand(insertSql, conn, tx);
                cmd.Parameters.Add("@AgentId", MySqlDbType.VarChar).Value = agentId;
                cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                    GuidBinary.ToBytes(userId);

                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            // A failure after the delete rolls the delete back too, so the user never ends up with
            // a partial set of links from this call.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Adds one direct link between a user and an agent, with an optional SID. The limit is checked
    /// only when the link is new, so calling this again for an existing link never fails on the
    /// limit. INSERT IGNORE makes the database skip the row instead of failing on errors such as a
    /// duplicate key.
    /// </summary>
    public async Task SetUserAgentAsync(
        Guid userId,
        string agentId,
        string? userSid,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            var exists = await UserAgentExistsAsync(conn, tx, userId, agentId, ct);
            if (!exists)
            {
                // Counts the current links plus this one: with MaxAgents 2 and two links already
                // present, 2 + 1 > 2 throws.
                await EnsureUserAgentLimitAsync(conn, tx, userId, additionalAgents: 1, ct);
            }

            const string sql = """
                               INSERT IGNORE INTO AgentUsers (AgentId, UserId, Sid)
                               VALUES (@AgentId, @UserId, @UserSid);
                               """;

            await using var cmd = new MySqlCommand(sql, conn, tx);
            cmd.Parameters.Add("@AgentId", MySqlDbType.VarChar).Value =
                agentId;
            cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                GuidBinary.ToBytes(userId);
            // A null SID is bound as DBNull so the column gets SQL NULL; the SID readers in this
            // class skip such links.
            cmd.Parameters.Add("@UserSid", MySqlDbType.VarChar).Value =
                (object?)userSid ?? DBNull.Value;

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Sets the SID on an existing user-agent link; when no link matches, nothing changes and no
    /// error is raised.
    /// </summary>
    public async Task UpdateUserAgentAsync(Guid userId, string agentId, string userSid, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            const string sql = """
                               UPDATE AgentUsers
                               SET Sid = @UserSid
                               WHERE AgentId = @AgentId AND UserId = @UserId
                               """;

            var cmd = new MySqlCommand(sql, conn, tx);
            cmd.Parameters.AddWithValue("@AgentId", agentId);
            cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                GuidBinary.ToBytes(userId);
            cmd.Parameters.AddWithValue("@UserSid", userSid);

            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Removes one direct user-agent link without a transaction; nothing happens when the link does
    /// not exist. Access to the agent granted through groups is unaffected.
    /// </summary>
    public async Task DeleteUserAgentAsync(Guid userId, string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);
        
        try
        {
            var sql = """
                      DELETE FROM AgentUsers
                      WHERE UserId = @UserId AND AgentId = @AgentId
                      """;
            var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AgentId", agentId);
            cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
                GuidBinary.ToBytes(userId);

            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Changes only IsEnabled; an unknown userId updates no row and raises no error.
    /// </summary>
    public async Task SetUserEnabled(Guid userId, bool enabled, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users
                           SET IsEnabled = @IsEnabled
                           WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@IsEnabled", enabled);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Changes only IsLocked, in the same way that SetUserEnabled changes IsEnabled.
    /// </summary>
    public async Task SetUserLocked(Guid userId, bool locked, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users
                           SET IsLocked = @IsLocked
                           WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@IsLocked", locked);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sets only AccountExpirationDate. The parameter is a non-nullable DateTime, so this method
    /// cannot clear the date.
    /// </summary>
    public async Task SetUserAccountExpirationDateAsync(
        Guid userId,
        DateTime expirationDate,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users
                           SET AccountExpirationDate = @AccountExpirationDate
                           WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@AccountExpirationDate", expirationDate);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Stamps PasswordLastSet with the database's CURRENT_TIMESTAMP, so the caller passes no time
    /// and the value comes from the server clock.
    /// </summary>
    public async Task UpdatePasswordChangeDateAsync(Guid userId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users SET PasswordLastSet = CURRENT_TIMESTAMP WHERE Id = @UserId;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await cmd.ExecuteNonQueryAsync(ct);
    }
    
    /// <summary>
    /// Soft delete: sets DeletedAt to the server time and keeps the row and its links. GetAllAsync
    /// then hides the user, while GetByIdAsync and the link queries still find it.
    /// </summary>
    public async Task SetDeletedAtAsync(Guid userId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(
            ct);

        const string sql = """
                           UPDATE Users SET DeletedAt = CURRENT_TIMESTAMP WHERE Id = @Id;
                           """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Runs inside the caller's transaction, so it sees links inserted earlier in that transaction.
    /// ExecuteScalarAsync yields null when no row matches, hence the null test.
    /// </summary>
    private static async Task<bool> UserGroupExistsAsync(
    MySqlConnection conn,
    MySqlTransaction tx,
    Guid userId,
    Guid groupId,
    CancellationToken ct)
{
    const string sql = """
                       SELECT 1
                       FROM UserGroups
                       WHERE UserId = @UserId AND GroupId = @GroupId
                       LIMIT 1;
                       """;

    await using var cmd = new MySqlCommand(sql, conn, tx);
    cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
        GuidBinary.ToBytes(userId);
    cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value =
        GuidBinary.ToBytes(groupId);

    var result = await cmd.ExecuteScalarAsync(ct);
    return result != null;
}

/// <summary>
/// Throws when the group does not exist or already holds MaxUsers members; a null MaxUsers means no
/// limit. With MaxUsers 5, a count of 4 passes and the caller's insert makes 5, while a count of 5
/// throws. MaxUsers 0 rejects every new member.
/// </summary>
private static async Task EnsureGroupUserLimitAsync(
    MySqlConnection conn,
    MySqlTransaction tx,
    Guid groupId,
    CancellationToken ct)
{
    // FOR UPDATE locks the group row until the caller's transaction ends, so concurrent calls that
    // check the same group are serialized.
    const string sql = """
                       SELECT g.MaxUsers,
                              (SELECT COUNT(*) FROM UserGroups ug WHERE ug.GroupId = g.Id) AS CurrentUsers
                       FROM Groups g
                       WHERE g.Id = @GroupId
                       FOR UPDATE;
                       """;

    await using var cmd = new MySqlCommand(sql, conn, tx);
    cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value =
        GuidBinary.ToBytes(groupId);

    // The reader is disposed when this method returns, before the caller runs its insert on the
    // same connection, which can hold only one open reader at a time.
    await using var reader = await cmd.ExecuteReaderAsync(ct);

    if (!await reader.ReadAsync(ct))
    {
        throw new InvalidOperationException($"Группа {groupId} не найдена.");
    }

    int? maxUsers = reader.IsDBNull("MaxUsers")
        ? null
        : reader.GetInt32("MaxUsers");

    var currentUsers = reader.GetInt32("CurrentUsers");

    if (maxUsers.HasValue && currentUsers >= maxUsers.Value)
    {
        throw new InvalidOperationException(
            $"Limit of Users in Group out of range in group: {groupId}. " +
            $"Current count: {currentUsers}, limit: {maxUsers.Value}.");
    }
}

    /// <summary>
    /// Does the same check as UserGroupExistsAsync, but against AgentUsers, inside the caller's
    /// transaction.
    /// </summary>
    private static async Task<bool> UserAgentExistsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        Guid userId,
        string agentId,
        CancellationToken ct)
    {
        const string sql = """
                           SELECT 1
                           FROM AgentUsers
                           WHERE UserId = @UserId AND AgentId = @AgentId
                           LIMIT 1;
                           """;

        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);
        cmd.Parameters.Add("@AgentId", MySqlDbType.VarChar).Value =
            agentId;

        var result = await cmd.ExecuteScalarAsync(ct);
        return result != null;
    }

    /// <summary>
    /// Throws when the user does not exist or when currentAgents + additionalAgents exceeds
    /// MaxAgents. A null MaxAgents and a MaxAgents of 0 both mean no limit here. With MaxAgents 3,
    /// 2 current + 1 = 3 passes and 3 current + 1 = 4 throws.
    /// </summary>
    private static async Task EnsureUserAgentLimitAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        Guid userId,
        int additionalAgents,
        CancellationToken ct)
    {
        // The count covers only direct AgentUsers links, not agents granted through groups. FOR
        // UPDATE holds the user row lock until the caller's transaction ends.
        const string sql = """
                           SELECT u.MaxAgents,
                                  (SELECT COUNT(*) FROM AgentUsers au WHERE au.UserId = u.Id) AS CurrentAgents
                           FROM Users u
                           WHERE u.Id = @UserId
                           FOR UPDATE;
                           """;

        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.Add("@UserId", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
        {
            throw new InvalidOperationException($"Пользователь {userId} не найден.");
        }

        int? maxAgents = reader.IsDBNull("MaxAgents") ? null : reader.GetInt32("MaxAgents");
        var currentAgents = reader.GetInt32("CurrentAgents");

        if (maxAgents.HasValue && currentAgents + additionalAgents > maxAgents.Value && maxAgents.Value != 0)
        {
            throw new InvalidOperationException(
                $"Limit of user agents out of range for User: {userId}. " +
                $"Current agents count: {currentAgents}, added: {additionalAgents}, limit: {maxAgents.Value}.");
        }
    }
}
