// Stand-in for the Windows local account store (SAM) behind System.DirectoryServices.AccountManagement:
// one in-process store shared by every machine context, holding users and groups by SID.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Machine,
    Domain,
    ApplicationDirectory
}

public enum IdentityType
{
    SamAccountName,
    Name,
    UserPrincipalName,
    DistinguishedName,
    Sid,
    Guid
}

public enum GroupScope
{
    Local,
    Global,
    Universal
}

public class PrincipalContext
{
    public PrincipalContext(ContextType contextType)
    {
        ContextType = contextType;
    }

    public ContextType ContextType { get; }
}

public abstract class Principal
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Principal> Store = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string MachinePrefix = $"S-1-5-21-{Random.Shared.Next(1, int.MaxValue)}-{Random.Shared.Next(1, int.MaxValue)}-{Random.Shared.Next(1, int.MaxValue)}";
    private static int _nextRid = 1000;

    protected Principal(PrincipalContext context)
    {
        Context = context;
    }

    public PrincipalContext Context { get; }
    public string? SamAccountName { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public SecurityIdentifier? Sid { get; private set; }

    /// <summary>
    /// Stores a new principal under a new machine SID, or writes a found one back; a SAM name that
    /// another principal holds fails.
    /// </summary>
    public void Save()
    {
        lock (Sync)
        {
            if (Store.Values.Any(p => !Equals(p.Sid, Sid) && string.Equals(p.SamAccountName, SamAccountName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The account name '{SamAccountName}' is already in use.");
            }

            Sid ??= new SecurityIdentifier($"{MachinePrefix}-{_nextRid++}");
            Name ??= SamAccountName;
            Store[Sid.Value] = Copy();
        }
    }

    /// <summary>
    /// Removes the principal and every membership it has.
    /// </summary>
    public void Delete()
    {
        lock (Sync)
        {
            if (Sid is null || !Store.Remove(Sid.Value))
            {
                throw new InvalidOperationException("The principal has not been saved.");
            }

            foreach (var group in Store.Values.OfType<GroupPrincipal>())
            {
                group.Members.MemberSids.Remove(Sid.Value);
            }
        }
    }

    protected abstract Principal CopyCore();

    private Principal Copy()
    {
        var copy = CopyCore();
        copy.SamAccountName = SamAccountName;
        copy.Name = Name;
        copy.Description = Description;
        copy.Sid = Sid;
        return copy;
    }

    protected static T? Find<T>(IdentityType identityType, string identityValue) where T : Principal
    {
        lock (Sync)
        {
            var found = Store.Values.OfType<T>().FirstOrDefault(p => identityType switch
            {
                IdentityType.Sid => string.Equals(p.Sid?.Value, identityValue, StringComparison.OrdinalIgnoreCase),
                IdentityType.Name => string.Equals(p.Name, identityValue, StringComparison.OrdinalIgnoreCase),
                _ => string.Equals(p.SamAccountName, identityValue, StringComparison.OrdinalIgnoreCase)
            });

            return (T?)found?.Copy();
        }
    }
}

public class UserPrincipal : Principal
{
    public UserPrincipal(PrincipalContext context) : base(context)
    {
    }

    public byte[]? PermittedLogonTimes { get; set; }

    public static UserPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        Find<UserPrincipal>(identityType, identityValue);

    protected override Principal CopyCore() => new UserPrincipal(Context) { PermittedLogonTimes = PermittedLogonTimes?.ToArray() };
}

public class GroupPrincipal : Principal
{
    public GroupPrincipal(PrincipalContext context) : base(context)
    {
    }

    public bool? IsSecurityGroup { get; set; }
    public GroupScope? GroupScope { get; set; }
    public PrincipalCollection Members { get; private init; } = new();

    public static GroupPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        Find<GroupPrincipal>(identityType, identityValue);

    protected override Principal CopyCore() => new GroupPrincipal(Context)
    {
        IsSecurityGroup = IsSecurityGroup,
        GroupScope = GroupScope,
        Members = new PrincipalCollection(Members.MemberSids)
    };
}

/// <summary>
/// The members of a group, held by SID; changes take effect when the group is saved.
/// </summary>
public class PrincipalCollection
{
    internal PrincipalCollection(IEnumerable<string>? memberSids = null)
    {
        MemberSids = new HashSet<string>(memberSids ?? [], StringComparer.OrdinalIgnoreCase);
    }

    internal HashSet<string> MemberSids { get; }

    public bool Contains(Principal principal) => principal.Sid is not null && MemberSids.Contains(principal.Sid.Value);

    public void Add(Principal principal) =>
        MemberSids.Add(principal.Sid?.Value ?? throw new InvalidOperationException("Only a saved principal can become a member."));

    public bool Remove(Principal principal) => principal.Sid is not null && MemberSids.Remove(principal.Sid.Value);
}
