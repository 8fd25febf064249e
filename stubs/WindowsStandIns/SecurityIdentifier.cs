// Stand-in for System.Security.Principal.SecurityIdentifier, which throws off Windows: it holds the
// SID's string form only.
namespace System.Security.Principal;

public sealed class SecurityIdentifier : IEquatable<SecurityIdentifier>
{
    public SecurityIdentifier(string sddlForm)
    {
        Value = sddlForm;
    }

    public string Value { get; }

    public bool Equals(SecurityIdentifier? other) => other is not null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as SecurityIdentifier);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

    public override string ToString() => Value;
}
