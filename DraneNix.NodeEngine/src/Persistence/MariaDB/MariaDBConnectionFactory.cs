using DraneNix.NodeEngine.Persistence.Abstractions;
using MySql.Data.MySqlClient;

namespace DraneNix.NodeEngine.Persistence.MariaDB;

/// <summary>
/// Opens a new connection to the server the connection string names; the caller disposes it.
/// </summary>
public sealed class MariaDBConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public MariaDBConnectionFactory(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async ValueTask<MySqlConnection> CreateAsync(CancellationToken ct)
    {
        var conn = new MySqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        return conn;
    }
}
