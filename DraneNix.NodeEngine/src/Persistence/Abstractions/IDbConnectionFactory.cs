/*
 * Creates MySQL connections asynchronously; callers own each returned connection and dispose it.
 */
using MySql.Data.MySqlClient;

namespace DraneNix.NodeEngine.Persistence.Abstractions;

public interface IDbConnectionFactory
{
    ValueTask<MySqlConnection> CreateAsync(CancellationToken ct);
}
