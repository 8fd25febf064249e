/*
 * Checks the equality rules of UserInfo and GroupInfo: names and SIDs compare ignoring case,
 * limits and logon times are left out, and == handles null on either side.
 */
using DraneNix.Core.Models.User;

namespace DraneNix.Tests;

public class CoreModelTests
{
    [Fact]
    public void UsersCompareIdentityFieldsIgnoringCaseButNotLimitsOrLogonTimes()
    {
        var a = new UserInfo { Name = "Alice", Sid = "s-1", IsEnabled = true, Email = null, LastLogon = DateTime.UtcNow, MaxAgents = 1 };
        var b = new UserInfo { Name = "ALICE", Sid = "S-1", IsEnabled = true, Email = null, MaxAgents = 9 };

        Assert.True(a == b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        // A null Email and an empty one differ, and so do enabled and disabled users.
        Assert.NotEqual(a, new UserInfo { Name = "Alice", Sid = "s-1", IsEnabled = true, Email = "" });
        Assert.NotEqual(a, new UserInfo { Name = "Alice", Sid = "s-1", IsEnabled = false });
        Assert.False(a == null);
        Assert.True((UserInfo?)null == null);
    }

    [Fact]
    public void GroupsCompareStringFieldsIgnoringCaseButNotLimits()
    {
        var a = new GroupInfo { Name = "Admins", Sid = "s-1-5-32-544", MaxUsers = 1 };
        var b = new GroupInfo { Name = "ADMINS", Sid = "S-1-5-32-544", MaxUsers = 5, MaxAgents = 2 };

        Assert.True(a == b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        // Description still counts: null against x makes the groups unequal.
        Assert.True(a != new GroupInfo { Name = "Admins", Sid = "s-1-5-32-544", Description = "x" });
    }
}
