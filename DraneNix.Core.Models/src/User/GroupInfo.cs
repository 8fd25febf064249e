/*
 * Describes a directory group whose value equality covers its eight string properties, compared
 * ordinal ignoring case. Equals and GetHashCode use the same comparer on the same fields, so
 * instances that differ only in letter case compare equal and hash alike. That lets them act as
 * dictionary keys or set members. The settable limits MaxUsers and MaxAgents take no part in
 * equality or hashing.
 */
namespace DraneNix.Core.Models.User;

public class GroupInfo
{
    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public string? DistinguishedName { get; init; }
    public string? SamAccountName { get; init; }
    public string? UserPrincipalName { get; init; }
    public string? Description { get; init; }
    public string? StructuralObjectClass { get; init; }
    public string? Sid { get; init; }
    /// <summary>
    /// These limits can be set after construction without changing the hash, since neither is
    /// compared or hashed.
    /// </summary>
    public int? MaxUsers { get; set; }
    public int? MaxAgents { get; set; }

    /// <summary>
    /// Routes any object through the typed overload; a non-GroupInfo argument becomes null and
    /// yields false.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as GroupInfo);

    public bool Equals(GroupInfo? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;

        // "Admins" matches "ADMINS", and two null values count as equal, but null never equals an
        // empty string.
        var comparer = StringComparer.OrdinalIgnoreCase;

        return comparer.Equals(Name, other.Name) &&
               comparer.Equals(DisplayName, other.DisplayName) &&
               comparer.Equals(DistinguishedName, other.DistinguishedName) &&
               comparer.Equals(SamAccountName, other.SamAccountName) &&
               comparer.Equals(UserPrincipalName, other.UserPrincipalName) &&
               comparer.Equals(Description, other.Description) &&
               comparer.Equals(StructuralObjectClass, other.StructuralObjectClass) &&
               comparer.Equals(Sid, other.Sid);
    }

    /// <summary>
    /// Must hash exactly the fields Equals compares, with the same comparer; a field added to only
    /// one of the two breaks hash-based lookups.
    /// </summary>
    public override int GetHashCode()
    {
        var comparer = StringComparer.OrdinalIgnoreCase;

        var hash = new HashCode();
        hash.Add(Name, comparer);
        hash.Add(DisplayName, comparer);
        hash.Add(DistinguishedName, comparer);
        hash.Add(SamAccountName, comparer);
        hash.Add(UserPrincipalName, comparer);
        hash.Add(Description, comparer);
        hash.Add(StructuralObjectClass, comparer);
        hash.Add(Sid, comparer);
        return hash.ToHashCode();
    }
    /// <summary>
    /// EqualityComparer.Default treats two nulls as equal and one null as unequal, then calls the
    /// overridden Equals, so == keeps the case-insensitive rule.
    /// </summary>
    public static bool operator ==(GroupInfo? left, GroupInfo? right) => EqualityComparer<GroupInfo?>.Default.Equals(left, right);

    public static bool operator !=(GroupInfo? left, GroupInfo? right) => !(left == right);
}
