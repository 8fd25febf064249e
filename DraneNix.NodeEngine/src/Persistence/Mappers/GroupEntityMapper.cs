/*
 * Maps one data-reader row to a GroupEntity. Id is read from a binary GUID column and is the only
 * required value; every string column stays null when the column is null, while a missing
 * MaxAgents or MaxUsers becomes 0.
 */
using DraneNix.Core.Models.User.Domain;
using DraneNix.Infrastructure.Persistence;
using System.Data.Common;

namespace DraneNix.NodeEngine.Persistence.Mappers;

public sealed class GroupEntityMapper : IPersistentEntityMapper<GroupEntity>
{
    public GroupEntity Map(DbDataReader r) => new()
    {
        Id = r.GetRequiredGuidBinary("Id"),
        Name = r.GetNullableString("Name"),
        DisplayName = r.GetNullableString("DisplayName"),
        SamAccountName = r.GetNullableString("SamAccountName"),
        UserPrincipalName = r.GetNullableString("UserPrincipalName"),
        Description = r.GetNullableString("Description"),
        StructuralObjectClass = r.GetNullableString("StructuralObjectClass"),
        Sid = r.GetNullableString("Sid"),
        MaxAgents = (int)r.GetNullableLong("MaxAgents").GetValueOrDefault(),
        MaxUsers = (int)r.GetNullableLong("MaxUsers").GetValueOrDefault(),
    };
}
