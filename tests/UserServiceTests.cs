/*
 * Exercises the user store reached through the Users and Groups members of MariaDbDirectory. It
 * covers user create, update and delete, soft deletion, group membership under member limits,
 * agent links under agent limits, per-agent SIDs, and effective groups and agents resolved up the
 * group hierarchy. Each test makes its own users and groups with names from
 * MariaDbDirectory.Unique, so tests do not share rows. The helpers return the new row's Guid,
 * which later calls take as the user or group key.
 */
using DraneNix.Core.Models.User;
using DraneNix.Core.Models.User.Domain;

namespace DraneNix.Tests;

public class UserServiceTests
{
    /// <summary>
    /// xUnit builds a new class instance for every Fact, so each test gets its own directory
    /// object.
    /// </summary>
    private readonly MariaDbDirectory _db = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// Name and SAM account name both come from Unique, so every call creates distinct rows.
    /// MaxAgents stays null unless a test asks for an agent limit.
    /// </summary>
    private async Task<Guid> CreateUserAsync(int? maxAgents = null) =>
        await _db.Users.CreateAsync(new UserEntity { Name = MariaDbDirectory.Unique("user"), SamAccountName = MariaDbDirectory.Unique("sam"), MaxAgents = maxAgents }, _ct);

    /// <summary>
    /// The Guid is assigned before CreateAsync so it can be returned afterwards. The null-forgiving
    /// operator only silences the warning, so a null parentId reaches CreateAsync unchanged.
    /// </summary>
    private async Task<Guid> CreateGroupAsync(int? maxUsers = null, string? parentId = null)
    {
        var group = new GroupEntity { Id = Guid.NewGuid(), Name = MariaDbDirectory.Unique("group"), MaxUsers = maxUsers };
        await _db.Groups.CreateAsync(group, parentId!, _ct);
        return group.Id!.Value;
    }

    [Fact]
    public async Task CreatesReadsUpdatesTogglesAndDeletesUsers()
    {
        var sam = MariaDbDirectory.Unique("sam");
        // Email is set here but left out of the update below. The later Assert.Null shows that
        // UpdateAsync writes the whole entity and clears any field left unset.
        var id = await _db.Users.CreateAsync(new UserEntity { Name = "Bob", SamAccountName = sam, AccountType = UserAccountType.Local, Email = "bob@example.org" }, _ct);

        Assert.Equal(id, await _db.Users.GetBySamAccountName(sam, _ct));
        await _db.Users.UpdateAsync(new UserEntity { Id = id, Name = "Robert", SamAccountName = sam, AccountType = UserAccountType.Local }, _ct);
        await _db.Users.SetUserEnabled(id, true, _ct);
        await _db.Users.SetUserLocked(id, true, _ct);
        await _db.Users.SetUserAccountExpirationDate(id, new DateTime(2030, 5, 1, 12, 0, 0), _ct);
        // This call takes no date, so the test can only check that PasswordLastSet became
        // non-null.
        await _db.Users.UpdatePasswordChangeDateAsync(id, _ct);

        var user = await _db.Users.GetByIdAsync(id, _ct);
        Assert.NotNull(user);
        Assert.Equal("Robert", user.Name);
        Assert.Equal(UserAccountType.Local, user.AccountType);
        Assert.Null(user.Email);
        Assert.True(user.IsEnabled && user.IsLocked);
        Assert.Equal(new DateTime(2030, 5, 1, 12, 0, 0), user.AccountExpirationDate);
        Assert.NotNull(user.PasswordLastSet);

        await _db.Users.DeleteAsync(id, _ct);
        // After a hard delete, both the id lookup and the SAM lookup return null.
        Assert.Null(await _db.Users.GetByIdAsync(id, _ct));
        Assert.Null(await _db.Users.GetBySamAccountName(sam, _ct));
    }

    [Fact]
    public async Task SoftDeletedUsersLeaveTheListButNotTheLookup()
    {
        var id = await CreateUserAsync();

        // This marks the row rather than removing it: GetAllAsync filters it out while
        // GetByIdAsync still finds it.
        await _db.Users.SetDeletedAtAsync(id, _ct);

        Assert.DoesNotContain(await _db.Users.GetAllAsync(_ct), u => u.Id == id);
        Assert.NotNull(await _db.Users.GetByIdAsync(id, _ct));
    }

    [Fact]
    public async Task AFullGroupRejectsANewMemberAndRollsBackTheWholeCall()
    {
        var open = await CreateGroupAsync();
        var full = await CreateGroupAsync(maxUsers: 1);
        // Another user takes the single slot first, so any further member would exceed MaxUsers =
        // 1.
        await _db.Users.SetUserGroupsAsync(await CreateUserAsync(), [full], _ct);
        var user = await CreateUserAsync();

        // Because open comes before full, the empty list afterwards shows that the open link was
        // rolled back too, not only the failing one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Users.SetUserGroupsAsync(user, [open, full], _ct));

        Assert.Empty(await _db.Users.GetUserGroupsAsync(user, _ct));
        // Passing open twice still leaves a single membership.
        await _db.Users.SetUserGroupsAsync(user, [open, open], _ct);
        Assert.Single(await _db.Users.GetUserGroupsAsync(user, _ct));
        // The link disappears from the group's side as well, so the group's user list ends up
        // empty.
        await _db.Users.RemoveUserFromGroup(user, open, _ct);
        Assert.Empty(await _db.Groups.GetGroupUsersAsync(open, _ct));
    }

    [Fact]
    public async Task DeletingAUserOrGroupRemovesTheirLinks()
    {
        var solo = await CreateGroupAsync(maxUsers: 1);
        var leaving = await CreateUserAsync();
        await _db.Users.SetUserGroupsAsync(leaving, [solo], _ct);
        // Deleting the member has to free the single slot; otherwise adding joining below would
        // exceed MaxUsers = 1 and throw.
        await _db.Users.DeleteAsync(leaving, _ct);
        var joining = await CreateUserAsync();
        await _db.Users.SetUserGroupsAsync(joining, [solo], _ct);

        var top = await CreateGroupAsync();
        var middle = await CreateGroupAsync(parentId: top.ToString());
        var bottom = await CreateGroupAsync(parentId: middle.ToString());
        await _db.Users.SetUserGroupsAsync(joining, [bottom], _ct);
        // Bottom survives the deletion of middle, but it no longer reaches top through it. The
        // expected effective groups are therefore solo and bottom, with top gone.
        await _db.Groups.DeleteAsync(middle, _ct);

        // Both sides are sorted so the check does not depend on the order the store returns.
        Assert.Equal(new[] { solo, bottom }.Order(), (await _db.Users.GetUserEffectiveGroupsAsync(joining, _ct)).Select(g => g.Id!.Value).Order());
    }

    [Fact]
    public async Task AgentLimitsHoldForWholeListsAndZeroMeansNoLimitForOneLink()
    {
        var user = await CreateUserAsync(maxAgents: 2);
        // The duplicate a2 and the whitespace-only entry are dropped, so two agents remain, which
        // fits MaxAgents = 2 (see the assertion below).
        await _db.Users.SetUserAgentsAsync(user, ["a1", "a2", "a2", " "], _ct);

        // Three agents exceed the limit of 2, and the next assertion shows the failed call left
        // the a1/a2 list in place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Users.SetUserAgentsAsync(user, ["b1", "b2", "b3"], _ct));
        Assert.Equal(["a1", "a2"], (await _db.Users.GetUserAgentsAsync(user, _ct)).Order());
        // Adding a single agent to a user who is already at the limit also throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Users.SetUserAgentAsync(user, "a3", "S-1-5-21-3", _ct));

        // MaxAgents = 0 imposes no limit on single adds, so all three calls below succeed.
        var unlimited = await CreateUserAsync(maxAgents: 0);
        foreach (var agent in new[] { "x1", "x2", "x3" })
            await _db.Users.SetUserAgentAsync(unlimited, agent, null, _ct);
        Assert.Equal(3, (await _db.Users.GetUserAgentsAsync(unlimited, _ct)).Count);
    }

    [Fact]
    public async Task SidsArePerAgentAndLeadBackToTheUser()
    {
        var user = await CreateUserAsync();
        var agent = MariaDbDirectory.Unique("agent");
        // Plain is linked without a SID, so a SID lookup under plain has nothing to match.
        await _db.Users.SetUserAgentsAsync(user, ["plain"], _ct);
        await _db.Users.SetUserAgentAsync(user, agent, "S-1-5-21-7-1001", _ct);
        // The update replaces the SID on the existing link; afterwards only the new value is
        // returned.
        await _db.Users.UpdateUserAgentAsync(user, agent, "S-1-5-21-7-1002", _ct);

        Assert.Equal(["S-1-5-21-7-1002"], await _db.Users.GetAllSidsById(user, _ct));
        Assert.Equal(["S-1-5-21-7-1002"], await _db.Users.GetAllSidsByUserIdAndAgentId(user, agent, _ct));
        Assert.True(await _db.Users.HasUserAgentAsync(user, agent, _ct));
        Assert.Equal(user, await _db.Users.GetUserIdByUserSidAndAgentIdAsync("S-1-5-21-7-1002", agent, _ct));
        // The same SID under a different agent is not found, and the lookup throws instead of
        // returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _db.Users.GetUserIdByUserSidAndAgentIdAsync("S-1-5-21-7-1002", "plain", _ct));

        await _db.Users.DeleteUserAgentAsync(user, agent, _ct);
        Assert.False(await _db.Users.HasUserAgentAsync(user, agent, _ct));
    }

    [Fact]
    public async Task EffectiveGroupsAndAgentsFollowTheHierarchyUpward()
    {
        var top = await CreateGroupAsync();
        var middle = await CreateGroupAsync(parentId: top.ToString());
        var bottom = await CreateGroupAsync(parentId: middle.ToString());
        var user = await CreateUserAsync();
        // The user joins middle only, so effective groups should add top above it but not bottom
        // below it.
        await _db.Users.SetUserGroupsAsync(user, [middle], _ct);
        await _db.Groups.SetGroupAgentAsync(top, "top-agent", _ct);
        await _db.Groups.SetGroupAgentAsync(bottom, "bottom-agent", _ct);
        // The expected effective agents are own-agent and top-agent; bottom's agent does not reach
        // a member of middle.
        await _db.Users.SetUserAgentAsync(user, "own-agent", null, _ct);

        var groups = await _db.Users.GetUserEffectiveGroupsAsync(user, _ct);

        // OrderBy on a bool key puts middle (false) before top (true), giving a fixed order.
        Assert.Equal([middle, top], groups.Select(g => g.Id!.Value).OrderBy(id => id == top));
        // Names must come back filled in; they are checked against the prefix that
        // CreateGroupAsync passes to Unique.
        Assert.All(groups, g => Assert.StartsWith("group-", g.Name));
        Assert.Equal(["own-agent", "top-agent"], (await _db.Users.GetUserEffectiveAgentsAsync(user, _ct)).Order());
    }
}
