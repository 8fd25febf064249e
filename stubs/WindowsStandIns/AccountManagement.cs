// Stand-in for the Windows local account store (SAM) behind System.DirectoryServices.AccountManagement:
// one in-process store shared by every machine context, holding users and groups by SID.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement;

/// <summary>
/// Holds users and groups in one in-process store keyed by SID and shared by every context; saving
/// stores a copy, and finding returns a copy bound to the finding context.
/// </summary>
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

/// <summary>
/// Disposing a context, or a principal, makes a later save or delete through it throw, as on Windows.
/// </summary>
public class PrincipalContext : IDisposable
{
    /// <summary>
    /// The context type is only stored, so Domain and ApplicationDirectory contexts use the same
    /// local store, unlike the library, which binds them to that directory.
    /// </summary>
    public PrincipalContext(ContextType contextType)
    {
        ContextType = contextType;
    }

    public ContextType ContextType { get; }

    internal bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}

public abstract class Principal : IDisposable
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Principal> Store = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The SID prefix is random for each process, unlike Windows, which uses the computer's own
    /// SID.
    /// </summary>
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

    private bool _disposed;

    public void Dispose() => _disposed = true;

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed || Context.IsDisposed, this);

    /// <summary>
    /// Stores a new principal under a new machine SID, or writes a found one back; a SAM name that
    /// another principal holds fails.
    /// </summary>
    public void Save()
    {
        ThrowIfDisposed();
        lock (Sync)
        {
            if (Store.Values.Any(p => !Equals(p.Sid, Sid) && string.Equals(p.SamAccountName, SamAccountName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The account name '{SamAccountName}' is already in use.");
            }

            Sid ??= new SecurityIdentifier($"{MachinePrefix}-{_nextRid++}");
            Name ??= SamAccountName;
            Store[Sid.Value] = Copy(Context);
        }
    }

    /// <summary>
    /// Removes the principal and every membership it has.
    /// </summary>
    public void Delete()
    {
        ThrowIfDisposed();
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

    protected abstract Principal CopyCore(PrincipalContext context);

    private Principal Copy(PrincipalContext context)
    {
        var copy = CopyCore(context);
        copy.SamAccountName = SamAccountName;
        copy.Name = Name;
        copy.Description = Description;
        copy.Sid = Sid;
        return copy;
    }

    /// <summary>
    /// A found principal is a copy bound to the context it was found through.
    /// </summary>
    protected static T? Find<T>(PrincipalContext context, IdentityType identityType, string identityValue) where T : Principal
    {
        lock (Sync)
        {
            // Only Sid and Name match as such; every other identity type, UserPrincipalName and
            // Guid included, is compared with SamAccountName, unlike the library.
            var found = Store.Values.OfType<T>().FirstOrDefault(p => identityType switch
            {
                IdentityType.Sid => string.Equals(p.Sid?.Value, identityValue, StringComparison.OrdinalIgnoreCase),
                IdentityType.Name => string.Equals(p.Name, identityValue, StringComparison.OrdinalIgnoreCase),
                _ => string.Equals(p.SamAccountName, identityValue, StringComparison.OrdinalIgnoreCase)
            });

            return (T?)found?.Copy(context);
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
        Find<UserPrincipal>(context, identityType, identityValue);

    protected override Principal CopyCore(PrincipalContext context) => new UserPrincipal(context) { PermittedLogonTimes = PermittedLogonTimes?.ToArray() };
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
        Find<GroupPrincipal>(context, identityType, identityValue);

    protected override Principal CopyCore(PrincipalContext context) => new GroupPrincipal(context)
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
