/*
 * Describes a user account with value equality over seventeen fields. Names and identifiers are
 * compared ordinal ignoring case, while account type, the enabled and locked flags and the
 * expiration date are compared exactly. LastLogon, PasswordLastSet, Groups, MaxAgents and
 * MaxPolicies stay out of Equals and GetHashCode. Two snapshots of one account that differ only in
 * those fields therefore compare equal.
 */
namespace DraneNix.Core.Models.User;

public class UserInfo
{
    /// <summary>
    /// Defaults to empty rather than null, so an unnamed instance equals only others whose name is
    /// also empty.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? SamAccountName { get; init; }
    public string? Sid { get; init; }
    public UserAccountType AccountType { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsLocked { get; init; }
    public DateTime? AccountExpirationDate { get; init; }
    public DateTime? LastLogon { get; init; }
    public DateTime? PasswordLastSet { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? GivenName { get; init; }
    public string? MiddleName { get; init; }
    public string? Surname { get; init; }
    public string? Email { get; init; }
    public string? TelephoneNumber { get; init; }
    public string? HomeDirectory { get; init; }
    public string? ScriptPath { get; init; }
    public string? EmployeeId { get; init; }
    /// <summary>
    /// Defaults to an empty array so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<GroupInfo> Groups { get; init; } = Array.Empty<GroupInfo>();
    /// <summary>
    /// Settable limits outside equality and hashing, so they can change while the instance sits in
    /// a hash set.
    /// </summary>
    public int? MaxAgents { get; set; }
    public int? MaxPolicies { get; set; }

    public override bool Equals(object? obj) => Equals(obj as UserInfo);

    public bool Equals(UserInfo? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;

        var comparer = StringComparer.OrdinalIgnoreCase;

        // Nullable DateTime == is true for two nulls and otherwise compares ticks, so equal tick
        // values with different DateTimeKind count as equal.
        return comparer.Equals(Name, other.Name) &&
               comparer.Equals(SamAccountName, other.SamAccountName) &&
               comparer.Equals(Sid, other.Sid) &&
               AccountType == other.AccountType &&
               IsEnabled == other.IsEnabled &&
               IsLocked == other.IsLocked &&
               AccountExpirationDate == other.AccountExpirationDate &&
               comparer.Equals(DisplayName, other.DisplayName) &&
               comparer.Equals(Description, other.Description) &&
               comparer.Equals(GivenName, other.GivenName) &&
               comparer.Equals(MiddleName, other.MiddleName) &&
               comparer.Equals(Surname, other.Surname) &&
               comparer.Equals(Email, other.Email) &&
               comparer.Equals(TelephoneNumber, other.TelephoneNumber) &&
               comparer.Equals(HomeDirectory, other.HomeDirectory) &&
               comparer.Equals(ScriptPath, other.ScriptPath) &&
               comparer.Equals(EmployeeId, other.EmployeeId);
    }

    /// <summary>
    /// Mirrors Equals field for field with the same comparer; a field added to one method must be
    /// added to the other.
    /// </summary>
    public override int GetHashCode()
    {
        var comparer = StringComparer.OrdinalIgnoreCase;

        var hash = new HashCode();
        hash.Add(Name, comparer);
        hash.Add(SamAccountName, comparer);
        hash.Add(Sid, comparer);
        hash.Add(AccountType);
        hash.Add(IsEnabled);
        hash.Add(IsLocked);
        hash.Add(AccountExpirationDate);
        hash.Add(DisplayName, comparer);
        hash.Add(Description, comparer);
        hash.Add(GivenName, comparer);
        hash.Add(MiddleName, comparer);
        hash.Add(Surname, comparer);
        hash.Add(Email, comparer);
        hash.Add(TelephoneNumber, comparer);
        hash.Add(HomeDirectory, comparer);
        hash.Add(ScriptPath, comparer);
        hash.Add(EmployeeId, comparer);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Goes through EqualityComparer.Default, which settles null cases before calling the
    /// overridden Equals.
    /// </summary>
    public static bool operator ==(UserInfo? left, UserInfo? right) => EqualityComparer<UserInfo?>.Default.Equals(left, right);

    public static bool operator !=(UserInfo? left, UserInfo? right) => !(left == right);
}
