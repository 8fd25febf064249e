namespace DraneNix.Core.Models.User;

/// <summary>
/// Kind of account, in the order of the protocol's enum; stored as a byte.
/// </summary>
public enum UserAccountType : byte
{
    Unspecified,
    Local,
    System
}
