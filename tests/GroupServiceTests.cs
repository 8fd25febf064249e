/*
 * Tests the group service and its repository against the database. The tests cover creation under
 * a parent, renaming, membership, agent lists and deletion, and the full and per-category trees.
 * Category membership is written straight into the Groups table and decides what the per-category
 * tree contains. A parent cycle checks that tree building and user lookups through group parents
 * stop.
 */
using DraneNix.Core.Models.User.Domain;
using DraneNix.Infrastructure.Persistence;

namespace DraneNix.Tests;

public class GroupServiceTests
{
    private readonly MariaDbDirectory _db = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    private async Task<Guid> CreateGroupAsync(Guid? parent = null)
    {
        var group = new GroupEntity { Id = Guid.NewGuid(), Name = MariaDbDirectory.Unique("group"), Sid = MariaDbDirectory.Unique("S") };
        // A null parent makes a root; CreateAsync must return the id the entity came with.
        Assert.Equal(group.Id, await _db.Groups.CreateAsync(group, parent?.ToString()!, _ct));
        return group.Id!.Value;
    }

    /// <summary>
    /// Writes CategoryId by SQL for each group, with ids in the byte form GuidBinary gives, and
    /// returns the fresh category id.
    /// </summary>
    private static async Task<Guid> PutInNewCategoryAsync(params Guid[] groups)
    {
        var category = Guid.NewGuid();
        foreach (var id in groups)
            await MariaDbDirectory.ExecuteAsync("UPDATE Groups SET CategoryId = @CategoryId WHERE Id = @Id",
                ("@CategoryId", GuidBinary.ToBytes(category)), ("@Id", GuidBinary.ToBytes(id)));
        return category;
    }

    /// <summary>
    /// Single fails the test when the id is absent or appears twice at that level.
    /// </summary>
    private static GroupNode Find(IEnumerable<GroupNode> forest, Guid id) =>
        forest.Single(n => n.Group.Id == id);

    [Fact]
    public async Task ManagesGroupsTheirHierarchyMembersAndAgents()
    {
        var parent = await CreateGroupAsync();
        var child = await CreateGroupAsync(parent);
        var user = await _db.Users.CreateAsync(new UserEntity { Name = MariaDbDirectory.Unique("user") }, _ct);
        await _db.Users.SetUserGroupsAsync(user, [child], _ct);

        await _db.Groups.UpdateAsync(new GroupEntity { Id = child, Name = "renamed", SamAccountName = "sam-child", MaxUsers = 3 }, _ct);
        await _db.Groups.SetGroupAgentsAsync(parent, ["p1", "p2"], _ct);
        await _db.Groups.SetGroupAgentAsync(child, "c1", _ct);
        // Setting the same agent twice must leave one c1, as the three-item list below shows.
        await _db.Groups.SetGroupAgentAsync(child, "c1", _ct);

        Assert.Equal("renamed", (await _db.Groups.GetByIdAsync(child, _ct))!.Name);
        Assert.Equal(3, (await _db.Groups.GetBySamAccountName("sam-child", _ct))!.MaxUsers);
        Assert.Equal([child], (await _db.Groups.GetChildGroupsAsync(parent, _ct)).Select(g => g.Id!.Value));
        Assert.Equal([parent], (await _db.Groups.GetParentGroupsAsync(child, _ct)).Select(g => g.Id!.Value));
        Assert.Equal([user], (await _db.Groups.GetGroupUsersAsync(child, _ct)).Select(u => u.Id!.Value));
        Assert.Equal(["c1", "p1", "p2"], (await _db.Groups.GetGroupsAgentsAsync([parent, child], _ct)).Order());
        Assert.True(await _db.Groups.HasGroupAgentAsync(parent, "p2", _ct));

        await _db.Groups.DeleteGroupAgentsAsync(parent, ["p1"], _ct);
        await _db.Groups.DeleteGroupAgentAsync(parent, "p2", _ct);
        await _db.Groups.DeleteAllGroupAgentAsync(child, _ct);
        Assert.Empty(await _db.Groups.GetGroupsAgentsAsync([parent, child], _ct));

        await _db.Groups.DeleteAsync(child, _ct);
        Assert.False(await _db.Groups.HasGroupAsync(child, _ct));
        // HasGroupsAsync returns the ids that still exist, here only the parent.
        Assert.Equal([parent], await _db.Groups.HasGroupsAsync([parent, child], _ct));
    }

    [Fact]
    public async Task FullTreeAndCategoryTreeLinkChildrenUnderTheirParents()
    {
        var root = await CreateGroupAsync();
        var child = await CreateGroupAsync(root);
        var grandChild = await CreateGroupAsync(child);
        var outside = await CreateGroupAsync(root);
        // outside stays out of the category, so the per-category tree must drop it while the full
        // tree keeps it.
        var category = await PutInNewCategoryAsync(root, child, grandChild);

        var full = Find(await _db.Groups.GetFullTreeAsync(_ct), root);
        var byCategory = Assert.Single(await _db.Groups.GetFullTreeByCategoryIdAsync(category, _ct));

        Assert.Equal(new[] { child, outside }.Order(), full.Children.Select(n => n.Group.Id!.Value).Order());
        Assert.Equal(root, byCategory.Group.Id);
        Assert.Equal(grandChild, Find(Find(byCategory.Children, child).Children, grandChild).Group.Id);
        Assert.Single(byCategory.Children);
    }

    [Fact]
    public async Task EveryWalkEndsOnAParentCycleUnderARoot()
    {
        var root = await CreateGroupAsync();
        var looped = await CreateGroupAsync(root);
        var first = await CreateGroupAsync(looped);
        var second = await CreateGroupAsync(looped);
        // Making looped a child of first and of second closes two cycles; root is looped's only
        // parent outside them.
        await _db.Groups.SetChildGroupsAsync(first, [looped], _ct);
        await _db.Groups.SetChildGroupsAsync(second, [looped], _ct);
        var category = await PutInNewCategoryAsync(root, looped, first, second);
        var user = await _db.Users.CreateAsync(new UserEntity { Name = MariaDbDirectory.Unique("user") }, _ct);
        await _db.Users.SetUserGroupsAsync(user, [looped], _ct);
        await _db.Groups.SetGroupAgentAsync(root, "root-agent", _ct);
        // Each walk must end; a walk that repeats the cycle would keep the query running.
        var (full, byCategory, effectiveGroups, effectiveAgents) = await Task.Run(async () => (
            await _db.Groups.GetFullTreeAsync(_ct),
            await _db.Groups.GetFullTreeByCategoryIdAsync(category, _ct),
            await _db.Users.GetUserEffectiveGroupsAsync(user, _ct),
            await _db.Users.GetUserEffectiveAgentsAsync(user, _ct))).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Contains(full, n => n.Group.Id == root);
        Assert.Equal(root, Assert.Single(byCategory).Group.Id);
        // Each group on the loop counts once: looped itself, first and second through the cycle,
        // and root above them.
        Assert.Equal(new[] { root, looped, first, second }.Order(), effectiveGroups.Select(g => g.Id!.Value).Order());
        // Only root has an agent, so reaching it through the cycle yields exactly that one.
        Assert.Equal(["root-agent"], effectiveAgents);
    }
}
