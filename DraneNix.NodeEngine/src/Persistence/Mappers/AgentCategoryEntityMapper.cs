/*
 * Maps one data-reader row to an AgentCategoryEntity. Id and Name are required columns, a missing
 * Description or MinimalOsVersion becomes an empty string, and a missing MaxAgents becomes 0.
 */
using DraneNix.Core.Models.Node.Domain;
using DraneNix.Infrastructure.Persistence;
using System.Data.Common;

namespace DraneNix.NodeEngine.Persistence.Mappers;

public sealed class AgentCategoryEntityMapper : IPersistentEntityMapper<AgentCategoryEntity>
{
    public AgentCategoryEntity Map(DbDataReader r) => new()
    {
        Id = r.GetRequiredLong("Id"),
        Name = r.GetRequiredString("Name"),
        Description = r.GetNullableString("Description") ?? string.Empty,
        ParentId = r.GetNullableLong("ParentId"),
        MaxAgents = (int)r.GetNullableLong("MaxAgents").GetValueOrDefault(),
        MinimalOsVersion = r.GetNullableString("MinimalOsVersion") ?? string.Empty
    };
}
