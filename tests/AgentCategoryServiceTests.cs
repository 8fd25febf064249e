/*
 * Runs the agent category service against the database. The tests build a category tree and give
 * agents to leaves by add or by set. They also find an agent's category and refuse agents on inner
 * categories or past a leaf's limit. Categories get unique names, so tests can share the database
 * without clashing.
 */
using DraneNix.Core.Models.Node.Domain;

namespace DraneNix.Tests;

public class AgentCategoryServiceTests
{
    private readonly MariaDbDirectory _db = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// Without a parent the category is a root; MaxAgents defaults to 10.
    /// </summary>
    private Task<long> CreateAsync(long? parent = null, int maxAgents = 10) =>
        _db.Categories.CreateAsync(new AgentCategoryEntity { Name = MariaDbDirectory.Unique("category"), ParentId = parent, MaxAgents = maxAgents }, _ct);

    [Fact]
    public async Task BuildsTheTreeAndAssignsAgentsToLeaves()
    {
        var root = await CreateAsync();
        var leafA = await CreateAsync(root);
        var leafB = await CreateAsync(root);
        var agentA = MariaDbDirectory.Unique("agent");
        var agentB = MariaDbDirectory.Unique("agent");

        await _db.Categories.AddAgentAsync(leafA, agentA, _ct);
        await _db.Categories.SetCategoryAgentsAsync(leafB, [agentB], _ct);

        var node = (await _db.Categories.GetFullTreeAsync(_ct)).Single(n => n.Category.Id == root);
        Assert.Equal([leafA, leafB], node.Children.Select(c => c.Category.Id).Order());
        Assert.Equal([leafA, leafB], (await _db.Categories.GetChildrenAsync(root, _ct)).Select(c => c.Id).Order());
        Assert.Equal(new[] { agentA, agentB }.Order(), (await _db.Categories.GetAgentsInSubtreeAsync(root, _ct)).Order());
        Assert.Equal(leafB, await _db.Categories.GetCategoryByAgent(agentB, _ct));

        await _db.Categories.RemoveAgentCategoryAgentAsync(leafA, agentA, _ct);
        Assert.Empty(await _db.Categories.GetCategoryAgentsAsync(leafA, _ct));
        // An agent in no category gives 0, not null or an exception.
        Assert.Equal(0, await _db.Categories.GetCategoryByAgent(agentA, _ct));
    }

    [Fact]
    public async Task AgentsGoOnlyOnLeavesAndWithinTheLimit()
    {
        var root = await CreateAsync();
        var leaf = await CreateAsync(root, maxAgents: 1);
        await _db.Categories.AddAgentAsync(leaf, MariaDbDirectory.Unique("agent"), _ct);

        // root has children, so it takes no agent; leaf already holds its one allowed agent, so
        // both an add and a one-agent set are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Categories.AddAgentAsync(root, MariaDbDirectory.Unique("agent"), _ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Categories.AddAgentAsync(leaf, MariaDbDirectory.Unique("agent"), _ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Categories.SetCategoryAgentsAsync(leaf, [MariaDbDirectory.Unique("agent")], _ct));
        // The refused calls left nothing behind: the subtree still holds only the first agent.
        Assert.Single(await _db.Categories.GetAgentsInSubtreeAsync(root, _ct));
    }

    [Fact]
    public async Task TheFullTreeKeepsOrphansAsRoots()
    {
        // long.MaxValue points at no category this test made, yet creation succeeds and the full
        // tree lists the category as a root.
        var orphan = await CreateAsync(parent: long.MaxValue);

        Assert.Contains(await _db.Categories.GetFullTreeAsync(_ct), n => n.Category.Id == orphan);
    }
}
