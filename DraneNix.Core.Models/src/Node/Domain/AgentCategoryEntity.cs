namespace DraneNix.Core.Models.Node.Domain;

/// <summary>
/// A category of agents; categories form a tree through ParentId.
/// </summary>
public sealed class AgentCategoryEntity
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public long? ParentId { get; init; }
    public int MaxAgents { get; init; }
    public string MinimalOsVersion { get; init; } = string.Empty;
}

/// <summary>
/// One category of the category tree with the categories beneath it.
/// </summary>
public sealed class AgentCategoryNode
{
    public required AgentCategoryEntity Category { get; init; }
    public List<AgentCategoryNode> Children { get; } = [];
}
