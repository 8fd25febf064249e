namespace DraneNix.Core.Models.User.Domain;

/// <summary>
/// A stored group: the group model with its row id.
/// </summary>
public class GroupEntity : GroupInfo
{
    public Guid? Id { get; init; }
}

/// <summary>
/// One group of a group tree with the groups beneath it.
/// </summary>
public sealed class GroupNode
{
    public required GroupEntity Group { get; init; }
    public List<GroupNode> Children { get; } = [];
}
