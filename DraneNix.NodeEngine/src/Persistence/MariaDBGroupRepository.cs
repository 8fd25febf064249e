/*
 * Reads and writes user groups in a MariaDB database, along with their parent-child hierarchy,
 * their users and their linked agents. Each public method opens its own connection from the
 * injected factory and disposes it before returning, so no connection or transaction is shared
 * between calls. Guids always travel as 16-byte binary through GuidBinary, and rows become
 * entities through the injected mappers. Writes to the hierarchy and agent link tables mostly run
 * in a transaction that is rolled back and rethrown on any error. The two tree methods read a
 * recursive query and assemble GroupNode trees in memory.
 */
using DraneNix.Core.Models.User;
using DraneNix.Core.Models.User.Domain;
using DraneNix.Infrastructure.Persistence;
using DraneNix.NodeEngine.Persistence.Abstractions;
using MySql.Data.MySqlClient;
using System.Data;

namespace DraneNix.NodeEngine.Persistence;

public sealed class MariaDBGroupRepository
    : IGroupRepository
{
    /// <summary>
    /// Each method creates a new connection from this factory and disposes it at the end of that
    /// method.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly IPersistentEntityMapper<GroupEntity> _mapper;
    /// <summary>
    /// Only GetGroupUsersAsync uses this mapper, to turn joined Users rows into UserEntity objects.
    /// </summary>
    private readonly IPersistentEntityMapper<UserEntity> _userMapper;

    public MariaDBGroupRepository(
        IDbConnectionFactory connectionFactory,
        IPersistentEntityMapper<GroupEntity> mapper,
        IPersistentEntityMapper<UserEntity> userMapper)
    {
        _connectionFactory = connectionFactory;
        _mapper = mapper;
        _userMapper = userMapper;
    }

    /// <summary>
    /// Returns null when no row matches. The Id is bound as BINARY(16), so the lookup compares raw
    /// bytes with the stored column and only finds rows written with the same GuidBinary
    /// conversion.
    /// </summary>
    public async Task<GroupEntity?> GetByIdAsync(Guid id, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT *
            FROM Groups
            WHERE Id = @Id
            LIMIT 1;
            """, conn);
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value
            =  GuidBinary.ToBytes(id);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;
        return _mapper.Map(reader);
    }

    /// <summary>
    /// LIMIT 1 keeps at most one row, and there is no ORDER BY, so if several groups share a Sid
    /// the returned one is not specified. Returns null when none match.
    /// </summary>
    public async Task<GroupEntity?> GetBySidAsync(string sid, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT *
            FROM Groups
            WHERE Sid = @Sid
            LIMIT 1;
            """, conn);
        
        // AddWithValue infers the parameter type from the string value; only the Guid columns are
        // given an explicit Binary(16) type.
        cmd.Parameters.AddWithValue("@Sid", sid);
        
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;
        return _mapper.Map(reader);
    }

    /// <summary>
    /// Same single-row pattern as GetBySidAsync, keyed on SamAccountName; returns null when nothing
    /// matches.
    /// </summary>
    public async Task<GroupEntity?> GetBySamAccountNameAsync(string samAccountName, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT *
            FROM Groups
            WHERE SamAccountName = @SamAccountName
            LIMIT 1;
            """, conn);
        
        cmd.Parameters.AddWithValue("@SamAccountName", samAccountName);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;
        return _mapper.Map(reader);
    }

    /// <summary>
    /// Returns every group ordered by Name, and an empty list for an empty table rather than null.
    /// </summary>
    public async Task<IReadOnlyList<GroupEntity>> GetAllAsync(CancellationToken ct)
    {
        var result = new List<GroupEntity>();
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT *
            FROM Groups
            ORDER BY Name;
            """, conn);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(_mapper.Map(reader));
        }

        return result;
    }

    /// <summary>
    /// Inserts the group and reads back its Id through MariaDB's INSERT ... RETURNING, which yields
    /// the Id column of the new row as a scalar.
    /// </summary>
    public async Task<Guid> CreateAsync(GroupEntity group, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            INSERT INTO Groups (
                Id,
                Name,
                DisplayName,
                DistinguishedName,
                SamAccountName,
                UserPrincipalName,
                Description,
                StructuralObjectClass,
                Sid,
                MaxUsers,
                MaxAgents
            )
            VALUES (
                @Id,
                @Name,
                @DisplayName,
                @DistinguishedName,
                @SamAccountName,
                @UserPrincipalName,
                @Description,
                @StructuralObjectClass,
                @Sid,
                @MaxUsers,
                @MaxAgents
            ) RETURNING Id;
            """, conn);

        // When group.Id is null, FillGroupParameters generates a new Guid, and that is the value
        // RETURNING reports.
        FillGroupParameters(cmd, group);

        var result = await cmd.ExecuteScalarAsync(ct);
        // A null or DBNull scalar means the insert returned no Id, which is reported as
        // InvalidOperationException.
        if (result == null || result == DBNull.Value)
            throw new InvalidOperationException("Failed to create group: no Id returned");

        // MariaDB возвращает BINARY(16) как byte[]
        if (result is byte[] bytes)
            return new Guid(bytes);

        // Fallback when the driver hands the Id back as text instead of bytes.
        return Guid.Parse(result.ToString()!);
    }

    /// <summary>
    /// Overwrites every column except Id. The affected-row count is not read, so an Id with no
    /// matching row completes without error.
    /// </summary>
    public async Task UpdateAsync(GroupEntity group, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            UPDATE Groups
            SET
                Name = @Name,
                DisplayName = @DisplayName,
                DistinguishedName = @DistinguishedName,
                SamAccountName = @SamAccountName,
                UserPrincipalName = @UserPrincipalName,
                Description = @Description,
                StructuralObjectClass = @StructuralObjectClass,
                Sid = @Sid,
                MaxUsers = @MaxUsers,
                MaxAgents = @MaxAgents
            WHERE Id = @Id;
            """, conn);

        // The shared helper also binds @Id, which here feeds the WHERE clause, so group.Id must be
        // set for an existing row to be matched.
        FillGroupParameters(cmd, group);

        await cmd.ExecuteNonQueryAsync(ct);
    }


    /// <summary>
    /// Deletes only the Groups row. The count of deleted rows is not checked, so a missing Id is
    /// not an error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
        DELETE FROM Groups WHERE Id = @Id;
        """, conn);

        cmd
            .Parameters
            .Add("@Id", MySqlDbType.Binary, 16)
            .Value = GuidBinary.ToBytes(id);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Lists users linked to the group through UserGroups, ordered by user name. Only direct
    /// membership rows are followed; child groups are not expanded.
    /// </summary>
    public async Task<IReadOnlyList<UserEntity>> GetGroupUsersAsync(Guid groupId, CancellationToken ct)
    {
        var result = new List<UserEntity>();
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT u.*
            FROM Users u
            INNER JOIN UserGroups ug ON ug.UserId = u.Id
            WHERE ug.GroupId = @GroupId
            ORDER BY u.Name;
            """, conn);

        cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
            = GuidBinary.ToBytes(groupId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(_userMapper.Map(reader));
        }

        return result;
    }

    /// <summary>
    /// Returns the direct children only, meaning groups with a GroupHierarchy row whose parent is
    /// groupId, ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<GroupEntity>> GetChildGroupsAsync(Guid groupId, CancellationToken ct)
    {
        var result = new List<GroupEntity>();
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT g.*
            FROM Groups g
            INNER JOIN GroupHierarchy gh ON gh.ChildGroupId = g.Id
            WHERE gh.ParentGroupId = @GroupId
            ORDER BY g.Name;
            """, conn);

        cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
            = GuidBinary.ToBytes(groupId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(_mapper.Map(reader));
        }

        return result;
    }    

    /// <summary>
    /// Mirror of GetChildGroupsAsync: joins on ParentGroupId to list the groups that name groupId
    /// as a child.
    /// </summary>
    public async Task<IReadOnlyList<GroupEntity>> GetParentGroupsAsync(Guid groupId, CancellationToken ct)
    {
        var result = new List<GroupEntity>();
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT g.*
            FROM Groups g
            INNER JOIN GroupHierarchy gh ON gh.ParentGroupId = g.Id
            WHERE gh.ChildGroupId = @GroupId
            ORDER BY g.Name;
            """, conn);

        cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
            = GuidBinary.ToBytes(groupId);
            
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(_mapper.Map(reader));
        }

        return result;
    }

    /// <summary>
    /// Replaces the whole child set of a group. It deletes every existing child link, then inserts
    /// one row per id, all in one transaction. An empty childIds leaves the group with no children.
    /// If any insert fails, the rollback restores the old links.
    /// </summary>
    public async Task SetChildGroupsAsync(Guid groupId, IReadOnlyCollection<Guid> childIds, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var del = new MySqlCommand("""
                DELETE FROM GroupHierarchy WHERE ParentGroupId = @GroupId;
                """, conn, tx);
            del.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(groupId);
            // The delete must run before the inserts; otherwise links that are kept would be
            // inserted a second time next to the old rows.
            await del.ExecuteNonQueryAsync(ct);
            
            foreach (Guid childId in childIds)
            {
                // A new command per child, bound to the same connection and transaction so that
                // every insert commits or rolls back together.
                var ins = new MySqlCommand("""
                    INSERT INTO GroupHierarchy (ParentGroupId, ChildGroupId) VALUES (@ParentId, @ChildId);
                    """, conn, tx);

                ins.Parameters.Add("@ParentId", MySqlDbType.Binary, 16).Value 
                    = GuidBinary.ToBytes(groupId);
                ins.Parameters.Add("@ChildId", MySqlDbType.Binary, 16).Value 
                    = GuidBinary.ToBytes(childId);
                await ins.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Adds a single parent-child link without touching existing ones. Unlike SetGroupAgentAsync
    /// this is a plain INSERT, so any database error is rethrown after rollback.
    /// </summary>
    public async Task SetChildGroupAsync(Guid groupId, Guid childId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var ins = new MySqlCommand("""
                INSERT INTO GroupHierarchy (ParentGroupId, ChildGroupId) VALUES (@ParentId, @ChildId);
                """, conn, tx);

            ins.Parameters.Add("@ParentId", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(groupId);
            ins.Parameters.Add("@ChildId", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(childId);
            await ins.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Builds the hierarchy forest for one category. The anchor selects category groups that are
    /// nobody's child in GroupHierarchy. The recursive part adds children in the same category
    /// whose parent is already in the tree. A category group whose only parents lie outside the
    /// category is neither a root nor reached, so it is left out.
    /// </summary>
    public async Task<IReadOnlyList<GroupNode>> GetFullTreeByCategoryIdAsync(Guid categoryId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        // CAST(NULL AS BINARY(16)) gives the root rows a ParentId column of the same binary type
        // as GroupHierarchy.ParentGroupId, so both UNION branches share one column shape.
        await using MySqlCommand cmd = new MySqlCommand(@"
WITH RECURSIVE group_tree AS (
    -- корневые группы внутри категории
    SELECT 
        g.*,
        CAST(NULL AS BINARY(16)) AS ParentId
    FROM Groups g
    WHERE g.CategoryId = @categoryId
      AND NOT EXISTS (
          SELECT 1 
          FROM GroupHierarchy gh 
          WHERE gh.ChildGroupId = g.Id
      )

    UNION

    -- дочерние группы внутри той же категории
    SELECT 
        child.*,
        gh.ParentGroupId AS ParentId
    FROM Groups child
    INNER JOIN GroupHierarchy gh 
        ON gh.ChildGroupId = child.Id
    INNER JOIN group_tree gt 
        ON gh.ParentGroupId = gt.Id
    WHERE child.CategoryId = @categoryId
)
SELECT *
FROM group_tree;
", conn);

        cmd.Parameters
            .Add("@categoryId", MySqlDbType.Binary, 16)
            .Value = GuidBinary.ToBytes(categoryId);

        // nodes keeps one GroupNode per group id; parents records each group's parent id, with
        // null for roots. The tree is linked only after all rows are read, so row order does not
        // matter.
        var nodes = new Dictionary<Guid, GroupNode>();
        var parents = new Dictionary<Guid, Guid?>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Looks up the ParentId column index once, outside the loop, instead of by name on every
        // row.
        int parentOrdinal = reader.GetOrdinal("ParentId");
        while (await reader.ReadAsync(ct))
        {
            GroupEntity entity = _mapper.Map(reader);
            // The mapper is expected to set Id; if it is null, Nullable.Value throws
            // InvalidOperationException.
            Guid id = entity.Id!.Value;

            // A group with several parents comes back once per parent; UNION drops a row already
            // read, so a parent cycle ends the recursion. Only the first row's entity is kept,
            // while parents[id] is overwritten, so the node ends up under the parent from its last
            // row.
            if (!nodes.ContainsKey(id))
            {
                nodes[id] = new GroupNode
                {
                    Group = entity
                };
            }

            if (reader.IsDBNull(parentOrdinal))
            {
                parents[id] = null;
            }
            else
            {
                object raw = reader.GetValue(parentOrdinal);
                // A ParentId must be exactly 16 bytes to decode with GuidBinary.FromBytes, the
                // inverse of the ToBytes used for parameters. Any other type or length stops the
                // read with a message giving both.
                if (raw is byte[] parentBytes && parentBytes.Length == 16)
                {
                    parents[id] = GuidBinary.FromBytes(parentBytes);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Invalid ParentId value for group {id}. " +
                        $"Type={raw?.GetType().Name}, Length={(raw as byte[])?.Length}"
                    );
                }
            }
        }

        // scond cycle - build GroupNode tree
        foreach ((Guid childId, Guid? parentId) in parents)
        {
            // Links a child only when its parent id is set and both nodes were read. For example,
            // rows A(null), B(A), C(A), D(B) leave A with children B and C and B with child D, and
            // the method returns [A].
            if (parentId != null &&
                nodes.TryGetValue(parentId.Value, out GroupNode? parentNode) &&
                nodes.TryGetValue(childId, out GroupNode? childNode))
            {
                parentNode.Children.Add(childNode);
            }
        }

        // collect roots
        return parents
            .Where(p => p.Value == null)
            .Select(p => nodes[p.Key])
            .ToList();
    }

    /// <summary>
    /// Same two-pass build as GetFullTreeByCategoryIdAsync without the category filter: roots are
    /// all groups that appear as no one's child, and every descendant reachable from them is added.
    /// </summary>
    public async Task<IReadOnlyList<GroupNode>> GetFullTreeAsync(CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        // As in the category version, UNION drops duplicate rows, and a group with several parents
        // yields one row per parent. Its node is kept once, and parents[id] holds the last parent
        // read.
        await using MySqlCommand cmd = new MySqlCommand(@"
WITH RECURSIVE group_tree AS (
    SELECT 
        g.*,
        CAST(NULL AS BINARY(16)) AS ParentId
    FROM Groups g
    WHERE NOT EXISTS (
        SELECT 1 
        FROM GroupHierarchy gh 
        WHERE gh.ChildGroupId = g.Id
    )

    UNION

    SELECT 
        child.*,
        gh.ParentGroupId AS ParentId
    FROM Groups child
    INNER JOIN GroupHierarchy gh 
        ON gh.ChildGroupId = child.Id
    INNER JOIN group_tree gt 
        ON gh.ParentGroupId = gt.Id
)
SELECT *
FROM group_tree;
", conn);

        // Same nodes/parents bookkeeping as the category version; a root is any id whose recorded
        // parent is null.
        var nodes = new Dictionary<Guid, GroupNode>();
        var parents = new Dictionary<Guid, Guid?>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        int parentOrdinal = reader.GetOrdinal("ParentId");
        while (await reader.ReadAsync(ct))
        {
            GroupEntity entity = _mapper.Map(reader);
            Guid id = entity.Id!.Value;

            if (!nodes.ContainsKey(id))
            {
                nodes[id] = new GroupNode
                {
                    Group = entity
                };
            }

            if (reader.IsDBNull(parentOrdinal))
            {
                parents[id] = null;
            }
            else
            {
                object raw = reader.GetValue(parentOrdinal);
                // Anything other than a 16-byte array in ParentId is treated as corrupt and
                // throws, naming the group, the value's type and its length.
                if (raw is byte[] parentBytes && parentBytes.Length == 16)
                {
                    parents[id] = GuidBinary.FromBytes(parentBytes);
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Invalid ParentId value for group {id}. " +
                        $"Type={raw?.GetType().Name}, Length={(raw as byte[])?.Length}"
                    );
                }
            }
        }

        // scond cycle - build GroupNode tree
        foreach ((Guid childId, Guid? parentId) in parents)
        {
            // Attaches each recorded child to its parent node; ids with a null parent stay
            // top-level and are collected below.
            if (parentId != null &&
                nodes.TryGetValue(parentId.Value, out GroupNode? parentNode) &&
                nodes.TryGetValue(childId, out GroupNode? childNode))
            {
                parentNode.Children.Add(childNode);
            }
        }

        // collect roots
        return parents
            .Where(p => p.Value == null)
            .Select(p => nodes[p.Key])
            .ToList();
    }

    /// <summary>
    /// Returns the agent ids linked to one group as strings, in the order the database returns
    /// them, since there is no ORDER BY.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGroupAgentsAsync(Guid groupId, CancellationToken ct)
    {
        var result = new List<string>();
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand("""
            SELECT AgentId
            FROM AgentGroups
            WHERE GroupId = @GroupId;
            """, conn);

        cmd.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
            = GuidBinary.ToBytes(groupId);
            
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString("AgentId"));
        }

        return result;
    }

    /// <summary>
    /// Null or empty input returns an empty list without opening a connection, which also avoids
    /// building an empty IN () clause.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGroupsAgentsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct)
    {
        if (groupIds == null || groupIds.Count == 0)
        {
            return new List<string>();
        }

        // Builds one placeholder per id. For three ids the clause becomes IN
        // (@GroupId0,@GroupId1,@GroupId2). DISTINCT lists an agent linked to several of the groups
        // only once.
        string sql = $@"SELECT DISTINCT AgentId
FROM AgentGroups
WHERE GroupId IN ({string.Join(",", groupIds.Select((_, i) => $"@GroupId{i}"))});";

        var result = new List<string>();

        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using var cmd = new MySqlCommand(sql, conn);
        
        // Binds each placeholder by the same index i used to build the names, so @GroupIdN carries
        // groupIds[N].
        for (int i = 0; i < groupIds.Count; i++)
        {
            cmd.Parameters.Add($"@GroupId{i}", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(groupIds[i]);
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(reader.GetString("AgentId"));
        }

        return result;
    }    

    /// <summary>
    /// Replaces all agent links of a group inside one transaction: delete every existing link, then
    /// insert one row per agent id. An empty agentIds clears the group, and a failed insert rolls
    /// the delete back.
    /// </summary>
    public async Task SetGroupAgentsAsync(Guid groupId, IReadOnlyCollection<string> agentIds, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var del = new MySqlCommand("""
                DELETE FROM AgentGroups WHERE GroupId = @GroupId;
                """, conn, tx);
            del.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(groupId);
            await del.ExecuteNonQueryAsync(ct);

            foreach (string agentId in agentIds)
            {
                var ins = new MySqlCommand("""
                    INSERT INTO AgentGroups (AgentId, GroupId) VALUES (@AgentId, @GroupId);
                    """, conn, tx);

                ins.Parameters.AddWithValue("@AgentId", agentId);
                ins.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
                    = GuidBinary.ToBytes(groupId);
                await ins.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// INSERT IGNORE turns errors such as a duplicate-key conflict into warnings. So if the table
    /// enforces uniqueness on the pair, adding a link that already exists completes without error.
    /// </summary>
    public async Task SetGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
        try
        {
            var ins = new MySqlCommand("""
                INSERT IGNORE INTO AgentGroups (AgentId, GroupId) VALUES (@AgentId, @GroupId);
                """, conn, tx);
            ins.Parameters.AddWithValue("@AgentId", agentId);
            ins.Parameters.Add("@GroupId", MySqlDbType.Binary, 16).Value 
                = GuidBinary.ToBytes(groupId);
            await ins.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// COUNT(*) comes back as a numeric scalar that Convert.ToInt32 narrows. Any count above zero
    /// means the link exists.
    /// </summary>
    public async Task<bool> HasGroupAgentAsync(Guid groupId, string agentId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"SELECT COUNT(*)
FROM AgentGroups
WHERE GroupId = @GroupId AND AgentId = @AgentId;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd
            .Parameters
            .Add("@GroupId", MySqlDbType.Binary, 16)
            .Value = GuidBinary.ToBytes(groupId);

        cmd.Parameters.AddWithValue("@AgentId", agentId);

        var result = await cmd.ExecuteScalarAsync(ct);
        int count = Convert.ToInt32(result);

        return count > 0;
    }

    /// <summary>
    /// ExecuteScalarAsync returns the first column of the first row, or null when no row matches,
    /// so a null result means the group is absent.
    /// </summary>
    public async Task<bool> HasGroupAsync(Guid groupId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"SELECT Id
FROM Groups
WHERE Id = @GroupId;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd
            .Parameters
            .Add("@GroupId", MySqlDbType.Binary, 16)
            .Value = GuidBinary.ToBytes(groupId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return result != null;
    }

    /// <summary>
    /// Returns the subset of groupIds that exist in Groups; ids with no row are simply missing from
    /// the result. Null or empty input returns an empty list without a query.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> HasGroupsAsync(IReadOnlyList<Guid> groupIds, CancellationToken ct)
    {
        if (groupIds == null || groupIds.Count == 0)
            return [];

        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);

        // Собираем параметры @GroupId0, @GroupId1, ... чтобы избежать SQL injection
        List<string> paramNames = [.. groupIds.Select((_, i) => $"@GroupId{i}")];
        // Comma-joins the placeholder names. For two ids the query reads WHERE Id IN (@GroupId0,
        // @GroupId1), with each value bound below as BINARY(16).
        string inClause = string.Join(", ", paramNames);

        string sql = $@"SELECT Id
FROM Groups
WHERE Id IN ({inClause});";

        await using var cmd = new MySqlCommand(sql, conn);

        for (int i = 0; i < groupIds.Count; i++)
        {
            cmd
                .Parameters
                .Add($"@GroupId{i}", MySqlDbType.Binary, 16)
                .Value = GuidBinary.ToBytes(groupIds[i]);
        }

        var existingGroups = new List<Guid>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            Guid id = reader.GetRequiredGuidBinary("Id");
            existingGroups.Add(id);
        }

        return existingGroups;
    }

    /// <summary>
    /// Deletes every agent link of the group, the same statement SetGroupAgentsAsync runs before
    /// its inserts, here inside its own transaction.
    /// </summary>
    public async Task DeleteAllGroupAgentAsync(Guid groupId, CancellationToken ct)
    {
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);

        try
        {
            var command = new MySqlCommand("DELETE FROM AgentGroups WHERE GroupId = @GroupId", conn, tx);
            command
                .Parameters
                .Add("@GroupId", MySqlDbType.Binary, 16)
                .Value = GuidBinary.ToBytes(groupId);

            await command.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Removes only the listed agent links of one group with a single DELETE. Null or empty
    /// agentIds returns before any connection is opened.
    /// </summary>
    public async Task DeleteGroupAgentsAsync(Guid groupId, IReadOnlyCollection<String> agentIds, CancellationToken ct)
    {
        if (agentIds == null || agentIds.Count == 0)
        {
            return;
        }
        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);

        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // Placeholder names depend only on position. Two agent ids give IN (@p0, @p1).
            string[] paramNames = [.. agentIds.Select((id, index) => $"@p{index}")];
            string inClause = string.Join(", ", paramNames);

            var command = new MySqlCommand(
                $"DELETE FROM AgentGroups WHERE GroupId = @GroupId AND AgentId IN ({inClause})",
                conn, tx);

            command
                .Parameters
                .Add("@GroupId", MySqlDbType.Binary, 16)
                .Value = GuidBinary.ToBytes(groupId);

            // The loop numbers values from 0 in the same way as the Select above, so every name in
            // the IN clause gets exactly one bound value.
            int index = 0;
            foreach (string id in agentIds)
            {
                command.Parameters.AddWithValue($"@p{index}", id);
                index++;
            }

            await command.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// A null or empty agentId returns without touching the database. The delete runs without a
    /// transaction because it is a single statement.
    /// </summary>
    public async Task DeleteGroupAgentAsync(Guid groupId, String agentId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(agentId))
        {
            return;
        }

        await using MySqlConnection conn = await _connectionFactory.CreateAsync(ct);


        try
        {
            var command = new MySqlCommand(
                $"DELETE FROM AgentGroups WHERE GroupId = @GroupId AND AgentId = @AgentId",
                conn);

            command
                .Parameters
                .Add("@GroupId", MySqlDbType.Binary, 16)
                .Value = GuidBinary.ToBytes(groupId);

            command.Parameters.AddWithValue($"@AgentId", agentId);

            await command.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Binds every Groups column for both INSERT and UPDATE, so the two SQL texts must keep using
    /// exactly these parameter names.
    /// </summary>
    private static void FillGroupParameters(
        MySqlCommand cmd,
        GroupEntity group)
    {
        // A missing Id is replaced by a fresh Guid. On insert this becomes the new key; on update
        // it matches no existing row.
        cmd.Parameters.Add("@Id", MySqlDbType.Binary, 16).Value =
            GuidBinary.ToBytes(
                group.Id is not null
                    ? group.Id.Value
                    : Guid.NewGuid());

        // The text and numeric fields use AddWithValue, so their database types follow the runtime
        // types of the GroupEntity properties.
        cmd.Parameters.AddWithValue("@Name", group.Name);
        cmd.Parameters.AddWithValue("@DisplayName", group.DisplayName);
        cmd.Parameters.AddWithValue("@DistinguishedName", group.DistinguishedName);
        cmd.Parameters.AddWithValue("@SamAccountName", group.SamAccountName);
        cmd.Parameters.AddWithValue("@UserPrincipalName", group.UserPrincipalName);
        cmd.Parameters.AddWithValue("@Description", group.Description);
        cmd.Parameters.AddWithValue("@StructuralObjectClass", group.StructuralObjectClass);

        cmd.Parameters.AddWithValue("@Sid", group.Sid);
        cmd.Parameters.AddWithValue("@MaxUsers", group.MaxUsers);
        cmd.Parameters.AddWithValue("@MaxAgents", group.MaxAgents);
    }
}
