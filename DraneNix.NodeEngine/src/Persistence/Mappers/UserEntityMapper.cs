/*
 * Maps one data-reader row to a UserEntity. Id is read from a binary GUID column, and Name,
 * AccountType, IsEnabled and IsLocked are required; the other text and date columns stay null when
 * missing, and missing limits become 0.
 */
using DraneNix.Core.Models.User;
using DraneNix.Core.Models.User.Domain;
using DraneNix.Infrastructure.Persistence;
using System.Data.Common;

namespace DraneNix.NodeEngine.Persistence.Mappers;

public sealed class UserEntityMapper : IPersistentEntityMapper<UserEntity>
{
    public UserEntity Map(DbDataReader r) => new()
    {
        Id = r.GetRequiredGuidBinary("Id"),
        Name = r.GetRequiredString("Name"),
        SamAccountName = r.GetNullableString("SamAccountName"),
        AccountType = (UserAccountType)r.GetRequiredByte("AccountType"),
        IsEnabled = r.GetRequiredBool("IsEnabled"),
        IsLocked = r.GetRequiredBool("IsLocked"),
        AccountExpirationDate = r.GetNullableDateTime("AccountExpirationDate"),
        LastLogon = r.GetNullableDateTime("LastLogon"),
        PasswordLastSet = r.GetNullableDateTime("PasswordLastSet"),
        DisplayName = r.GetNullableString("DisplayName"),
        Description = r.GetNullableString("Description"),
        GivenName = r.GetNullableString("GivenName"),
        MiddleName = r.GetNullableString("MiddleName"),
        Surname = r.GetNullableString("Surname"),
        Email = r.GetNullableString("Email"),
        TelephoneNumber = r.GetNullableString("TelephoneNumber"),
        HomeDirectory = r.GetNullableString("HomeDirectory"),
        ScriptPath = r.GetNullableString("ScriptPath"),
        MaxPolicies = (int)r.GetNullableLong("MaxPolicies").GetValueOrDefault(),
        MaxAgents = (int)r.GetNullableLong("MaxAgents").GetValueOrDefault(),
        EmployeeId = r.GetNullableString("EmployeeId"),
        Groups = Array.Empty<GroupInfo>()
    };
}
