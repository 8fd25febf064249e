/*
 * Contract for building one T from the reader's current row.
 */
namespace DraneNix.Infrastructure.Persistence
{
    public interface IPersistentEntityMapper<T>
    {
        T Map(System.Data.Common.DbDataReader reader);
    }
}
