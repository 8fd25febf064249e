namespace DraneNix.Core.Models.User.Domain;

/// <summary>
/// A stored user: the user model with its row id.
/// </summary>
public class UserEntity : UserInfo
{
    public Guid? Id { get; init; }
}
