/*
 * Builds the MariaDB-backed user, group and agent category services for the tests, and runs raw
 * SQL for setup done outside them. It also makes unique names. Each test class instance builds its
 * own set over one connection factory.
 */
using DraneNix.NodeEngine.Application;
using DraneNix.NodeEngine.Application.Services;
using DraneNix.NodeEngine.Persistence;
using DraneNix.NodeEngine.Persistence.MariaDB;
using DraneNix.NodeEngine.Persistence.Mappers;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;

namespace DraneNix.Tests;

/// <summary>
/// The directory services composed over the MariaDB server whose connection string the test
/// command exports in DRANENIX_MARIADB.
/// </summary>
public sealed class MariaDbDirectory
{
    /// <summary>
    /// Read on every construction and every ExecuteAsync call, so a missing variable fails the
    /// first test that touches the database.
    /// </summary>
    public static string ConnectionString => Environment.GetEnvironmentVariable("DRANENIX_MARIADB")
        ?? throw new InvalidOperationException("DRANENIX_MARIADB is not set; run the tests through test.sh");

    public UserService Users { get; }
    public GroupService Groups { get; }
    public AgentCategoryService Categories { get; }

    public MariaDbDirectory()
    {
        var factory = new MariaDBConnectionFactory(ConnectionString);
        var userMapper = new UserEntityMapper();
        var groupMapper = new GroupEntityMapper();
        Users = new UserService(new MariaDBUserRepository(factory, userMapper, groupMapper), NullLogger<UserService>.Instance);
        Groups = new GroupService(new MariaDBGroupRepository(factory, groupMapper, userMapper), NullLogger<GroupService>.Instance);
        Categories = new AgentCategoryService(
            new MariaDBAgentCategoryRepository(factory, new AgentCategoryEntityMapper()), NullLogger<AgentCategoryService>.Instance);
    }

    public static async Task ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
    {
        // Each call opens and disposes its own connection and binds every name and value pair as a
        // command parameter.
        await using var conn = new MySqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so Unique("group") yields group- followed
    /// by 32 characters.
    /// </summary>
    public static string Unique(string prefix) => $"{prefix}-{Guid.NewGuid():N}";
}
