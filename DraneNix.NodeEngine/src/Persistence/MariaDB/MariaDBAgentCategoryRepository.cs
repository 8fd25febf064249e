/*
 * Stores agent categories, which form a tree through ParentId, and their links to agent ids in
 * MariaDB using plain SQL commands. Each public method opens its own connection from the factory
 * and disposes it at the end, so calls share no state beyond the two injected dependencies. Read
 * methods turn rows into entities with the mapper. The methods that change links run inside a
 * transaction and first call EnsureIsLeafAsync, so agents are attached to or detached from only
 * categories with no children. GetAgentsInSubtreeAsync walks the tree in SQL to collect agents
 * from a category and all its descendants.
 */
using DraneNix.Core.Models.Node.Domain;
using DraneNix.Infrastructure.Persistence;
using DraneNix.NodeEngine.Persistence.Abstractions;
using MySql.Data.MySqlClient;
using System.Data;

namespace DraneNix.NodeEngine.Persistence.MariaDB;

public sealed class MariaDBAgentCategoryRepository : IAgentCategoryRepository
{
    /// <summary>
    /// Supplies a fresh connection for every method; each connection is disposed when that method's
    /// scope ends.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Turns the reader's current row into an entity; every query that returns categories uses it.
    /// </summary>
    private readonly IPersistentEntityMapper<AgentCategoryEntity> _mapper;

    public MariaDBAgentCategoryRepository(
        IDbConnectionFactory connectionFactory,
        IPersistentEntityMapper<AgentCategoryEntity> mapper)
    {
        _connectionFactory = connectionFactory;
        _mapper = mapper;
    }

    // --------------------------------------------------------------
    // CRUD
    // --------------------------------------------------------------

    public async Task<long> CreateAsync(AgentCategoryEntity category, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        // The insert and LAST_INSERT_ID run in one command on the same connection, so the scalar
        // read below is the id generated by this insert; the INSERT yields no result set, so
        // ExecuteScalarAsync returns the SELECT's value.
        const string sql = @"
INSERT INTO AgentCategory (Name, Description, ParentId, MaxAgents, MinimalOsVersion)
VALUES (@Name, @Description, @ParentId, @MaxAgents, @MinimalOsVersion);
SELECT LAST_INSERT_ID();";

        await using var cmd = new MySqlCommand(sql, conn);
        // A ParentId of 0 is treated the same as null, so both mean a category with no parent.
        var parentId = category.ParentId is null or 0 ? null : category.ParentId;
        cmd.Parameters.AddWithValue("@Name", category.Name);
        cmd.Parameters.AddWithValue("@Description", category.Description);
        cmd.Parameters.AddWithValue("@ParentId", parentId);
        cmd.Parameters.AddWithValue("@MaxAgents", category.MaxAgents);
        cmd.Parameters.AddWithValue("@MinimalOsVersion", category.MinimalOsVersion);

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(result);
    }

    public async Task UpdateAsync(AgentCategoryEntity category, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"
UPDATE AgentCategory
SET Name = @Name,
    Description = @Description,
    ParentId = @ParentId,
    MaxAgents = @MaxAgents,
    MinimalOsVersion = @MinimalOsVersion
WHERE Id = @Id;";

        await using var cmd = new MySqlCommand(sql, conn);
        // If no row has this Id, no row changes and no error is raised here.
        cmd.Parameters.AddWithValue("@Id", category.Id);
        cmd.Parameters.AddWithValue("@Name", category.Name);
        cmd.Parameters.AddWithValue("@Description", category.Description);
        // A ParentId of 0 or null is written as SQL NULL, matching CreateAsync; the type is set
        // explicitly because DBNull carries none.
        cmd.Parameters.Add("@ParentId", MySqlDbType.Int64).Value =
            category.ParentId is null || category.ParentId == 0
                ? DBNull.Value
                : category.ParentId;
        cmd.Parameters.AddWithValue("@MaxAgents", category.MaxAgents);
        cmd.Parameters.AddWithValue("@MinimalOsVersion", category.MinimalOsVersion);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        // Removes only the category row; this statement does not touch its children or its rows in
        // AgentCategoryAgent.
        const string sql = "DELETE FROM AgentCategory WHERE Id = @Id;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    // --------------------------------------------------------------
    // Queries
    // --------------------------------------------------------------

    public async Task<AgentCategoryEntity?> GetByIdAsync(long id, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"
SELECT Id, Name, Description, ParentId, MaxAgents, MinimalOsVersion
FROM AgentCategory
WHERE Id = @Id
LIMIT 1;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", id);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // When no row matches, the method returns null rather than throwing.
        if (!await reader.ReadAsync(ct))
            return null;

        return _mapper.Map(reader);
    }

    public async Task<IReadOnlyList<AgentCategoryEntity>> GetAllAsync(CancellationToken ct)
    {
        var result = new List<AgentCategoryEntity>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        // Rows come back ordered by Name.
        const string sql = @"
SELECT Id, Name, Description, ParentId, MaxAgents, MinimalOsVersion
FROM AgentCategory
ORDER BY Name;";

        await using var cmd = new MySqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
            result.Add(_mapper.Map(reader));

        return result;
    }

    public async Task<IReadOnlyList<AgentCategoryEntity>> GetChildrenAsync(long parentId, CancellationToken ct)
    {
        var result = new List<AgentCategoryEntity>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        // Only direct children match, in no set order; deeper levels are not included.
        const string sql = @"
SELECT Id, Name, Description, ParentId, MaxAgents, MinimalOsVersion
FROM AgentCategory
WHERE ParentId = @ParentId;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@ParentId", parentId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
            result.Add(_mapper.Map(reader));

        return result;
    }

    // --------------------------------------------------------------
    // Agent mapping
    // --------------------------------------------------------------

    public async Task<IReadOnlyList<string>> GetCategoryAgentsAsync(long categoryId, CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        // Lists agents linked to this exact category, not to its descendants.
        const string sql = @"
SELECT AgentId
FROM AgentCategoryAgent
WHERE CategoryId = @Id;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@Id", categoryId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
            result.Add(reader.GetRequiredString("AgentId"));

        return result;
    }

    public async Task<long> GetCategoryByAgent(string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"
SELECT CategoryId
FROM AgentCategoryAgent
WHERE AgentId = @AgentId;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@AgentId", agentId);

        // With no matching row, ExecuteScalarAsync yields null, which is not DBNull, and
        // Convert.ToInt64(null) gives 0, so an unlinked agent returns 0. If the agent is linked to
        // several categories, the first row returned is used, and there is no ORDER BY to fix
        // which one that is.
        var result = await cmd.ExecuteScalarAsync(ct);

        return result == DBNull.Value ? 0 : Convert.ToInt64(result);
    }

    public async Task<bool> IsExistsAgentCategoryAgent(string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);

        const string sql = @"
SELECT COUNT(*)
FROM AgentCategoryAgent
WHERE AgentId = @AgentId;";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@AgentId", agentId);

        var result = await cmd.ExecuteScalarAsync(ct);

        // COUNT(*) always returns one row, so the result here is never null.
        return Convert.ToInt32(result) > 0;
    }


    public async Task SetCategoryAgentsAsync(
        long categoryId,
        IReadOnlyCollection<string> agentIds,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);
        // The leaf check, the delete and all inserts share this transaction, so if any step
        // throws, CommitAsync is never reached and the old links are not replaced by a partial
        // set.
        await using var tx = await conn.BeginTransactionAsync(ct);

        await EnsureIsLeafAsync(categoryId, conn, tx, ct);

        // Existing links are cleared first, so the category ends with only the given ids; an empty
        // collection just removes all its links.
        await using (var del = new MySqlCommand(
            "DELETE FROM AgentCategoryAgent WHERE CategoryId = @Id;",
            conn,
            tx))
        {
            del.Parameters.AddWithValue("@Id", categoryId);
            await del.ExecuteNonQueryAsync(ct);
        }

        foreach (var agentId in agentIds)
        {
            await using var cmd = new MySqlCommand(
                "INSERT INTO AgentCategoryAgent (CategoryId, AgentId) VALUES (@Cid, @Aid);",
                conn,
                tx);

            cmd.Parameters.AddWithValue("@Cid", categoryId);
            cmd.Parameters.AddWithValue("@Aid", agentId);

            await cmd.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    public async Task RemoveAgentCategoryAgentAsync(long categoryId, string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The leaf check also guards removal, so a category that has gained children throws
        // instead of losing a link.
        await EnsureIsLeafAsync(categoryId, conn, tx, ct);

        await using var cmd = new MySqlCommand(
            "DELETE FROM AgentCategoryAgent WHERE CategoryId = @Id AND AgentId = @AgentId;",
            conn,
            tx);

        cmd.Parameters.AddWithValue("@Id", categoryId);
        cmd.Parameters.AddWithValue("@AgentId", agentId);
        await cmd.ExecuteNonQueryAsync(ct);

        await tx.CommitAsync(ct);

    }

    public async Task<IReadOnlyList<string>> GetAgentsInSubtreeAsync(long categoryId, CancellationToken ct)
    {
        var result = new List<string>();

        await using var conn = await _connectionFactory.CreateAsync(ct);

        // The anchor selects the root, and each recursive step adds the categories whose ParentId
        // is an id already in tree. For root 1 with children 2 and 3, tree is {1, 2, 3}, and an
        // agent linked to both 2 and 3 is listed once because of DISTINCT. An unknown root leaves
        // tree empty, so the result is empty.
        const string sql = @"
WITH RECURSIVE tree AS (
    SELECT Id
    FROM AgentCategory
    WHERE Id = @RootId

    UNION ALL

    SELECT c.Id
    FROM AgentCategory c
    INNER JOIN tree t ON c.ParentId = t.Id
)
SELECT DISTINCT AgentId
FROM AgentCategoryAgent a
INNER JOIN tree t ON a.CategoryId = t.Id;
";

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@RootId", categoryId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
            result.Add(reader.GetString("AgentId"));

        return result;
    }

    public async Task AddAgentAsync(long categoryId, string agentId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        await EnsureIsLeafAsync(categoryId, conn, tx, ct);

        // INSERT IGNORE turns errors such as a duplicate-key conflict into warnings, so if the
        // table has a unique key on the pair, re-adding an existing link does not fail.
        const string sql = @"
INSERT IGNORE INTO AgentCategoryAgent (CategoryId, AgentId)
VALUES (@Cid, @Aid);";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@Cid", categoryId);
        cmd.Parameters.AddWithValue("@Aid", agentId);

        await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Throws when any category names categoryId as its parent, which leaves the caller's
    /// transaction uncommitted. It runs on the caller's connection and transaction, so the check is
    /// part of the same unit of work. A categoryId with no row at all has no children and so
    /// passes.
    /// </summary>
    private async Task EnsureIsLeafAsync(
        long categoryId,
        MySqlConnection conn,
        MySqlTransaction tx,
        CancellationToken ct)
    {
        await using var check = new MySqlCommand(
            "SELECT 1 FROM AgentCategory WHERE ParentId = @Id LIMIT 1;",
            conn,
            tx);

        check.Parameters.AddWithValue("@Id", categoryId);

        // SELECT 1 with LIMIT 1 returns null when no child exists and 1 when at least one does.
        var exists = await check.ExecuteScalarAsync(ct);
        if (exists != null)
            throw new InvalidOperationException("Agents can be assigned only to leaf categories.");
    }
}
