/*
 * Drives the local group and logon-hours services against machine accounts through
 * System.DirectoryServices.AccountManagement, and reads results back with the same library. Group
 * tests cover lookup ignoring case, repeated adds and removes, renaming with the SID kept, and
 * errors. Logon-hour tests check that slots survive a write and read, and that a raw 21-byte
 * bitmap decodes to one slot and encodes back unchanged.
 */
using System.DirectoryServices.AccountManagement;
using DraneNix.Core.Models.User;
using DraneNix.NodeEngine;
using DraneNix.NodeEngine.Implementations;
using Microsoft.Extensions.Logging.Abstractions;
using Slot = DraneNix.NodeEngine.IUserLogonPermittedTimeService.LogonTimeSlot;
using Day = DraneNix.NodeEngine.IUserLogonPermittedTimeService.LogonDay;

namespace DraneNix.Tests;

public class LocalAccountTests
{
    private readonly UserGroupCommandService _groups = new(NullLogger<UserGroupCommandService>.Instance);
    private readonly UserLogonPermittedTimeService _logonTimes = new(NullLogger<UserLogonPermittedTimeService>.Instance);

    /// <summary>
    /// Saves a new account on the local machine under a unique name, so it has a Sid.
    /// </summary>
    private static UserPrincipal CreateUser()
    {
        var user = new UserPrincipal(new PrincipalContext(ContextType.Machine)) { SamAccountName = MariaDbDirectory.Unique("user") };
        user.Save();
        return user;
    }

    private static GroupPrincipal FindGroup(string name) =>
        GroupPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.SamAccountName, name)!;

    [Fact]
    public void CreatesRenamesAndDeletesLocalGroupsAndTheirMembers()
    {
        var name = MariaDbDirectory.Unique("group");
        var renamed = MariaDbDirectory.Unique("renamed");
        var user = CreateUser();

        var created = _groups.CreateGroup(new CreateGroupRequest(name, "first"));
        // The group is named in upper case here, so groups must be found ignoring case; the second
        // add of the same member must not throw.
        _groups.AddUserToGroup(user.SamAccountName!, name.ToUpperInvariant());
        _groups.AddUserToGroup(user.SamAccountName!, name);

        Assert.StartsWith("S-1-5-21-", created.Sid);
        Assert.True(FindGroup(name).Members.Contains(user));
        _groups.RemoveUserFromGroup(user.SamAccountName!, name);
        Assert.False(FindGroup(name).Members.Contains(user));
        _groups.AddUserToGroup(user.SamAccountName!, name);
        _groups.RemoveUserFromGroup(user.SamAccountName!, name);
        Assert.False(FindGroup(name).Members.Contains(user));

        _groups.UpdateGroup(new UpdateGroupRequest(name, renamed, "second"));
        Assert.Null(GroupPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.SamAccountName, name));
        // The rename keeps the SID made at creation and takes the new description.
        Assert.Equal(("second", created.Sid), (FindGroup(renamed).Description, FindGroup(renamed).Sid!.Value));

        _groups.DeleteGroup(renamed);
        // A second delete of a group already gone throws rather than doing nothing.
        Assert.Throws<InvalidOperationException>(() => _groups.DeleteGroup(renamed));
    }

    [Fact]
    public void UnknownAccountsAndTakenNamesThrow()
    {
        var name = MariaDbDirectory.Unique("group");
        _groups.CreateGroup(new CreateGroupRequest(name, null));

        // A name differing only in case counts as taken; the exception type is left open.
        Assert.ThrowsAny<Exception>(() => _groups.CreateGroup(new CreateGroupRequest(name.ToUpperInvariant(), null)));
        Assert.Throws<InvalidOperationException>(() => _groups.AddUserToGroup("nobody-" + name, name));
        Assert.Throws<InvalidOperationException>(() => _groups.RemoveUserFromGroup(CreateUser().SamAccountName!, "missing-" + name));
        Assert.Throws<InvalidOperationException>(() => _groups.UpdateGroup(new UpdateGroupRequest("missing-" + name, "x", null)));
    }

    [Fact]
    public void LogonHoursReadBackAsTheRunsThatWereSet()
    {
        var sid = CreateUser().Sid!.Value;
        // End may be 24 hours, running the slot to the end of that day; the two Wednesday slots
        // stay separate because of the gap from 17:00 to 20:00.
        Slot[] slots =
        [
            new() { Day = Day.Sunday, Start = TimeSpan.FromHours(0), End = TimeSpan.FromHours(2) },
            new() { Day = Day.Wednesday, Start = TimeSpan.FromHours(9), End = TimeSpan.FromHours(17) },
            new() { Day = Day.Wednesday, Start = TimeSpan.FromHours(20), End = TimeSpan.FromHours(24) },
            new() { Day = Day.Saturday, Start = TimeSpan.FromHours(13), End = TimeSpan.FromHours(24) },
        ];

        _logonTimes.SetPermittedLogonTimes(sid, slots);

        // Reading back must give the same runs in the same order, here week order from Sunday.
        Assert.Equal(slots.Select(s => (s.Day, s.Start, s.End)), _logonTimes.GetPermittedLogonTimes(sid).Select(s => (s.Day, s.Start, s.End)));
        _logonTimes.SetPermittedLogonTimes(sid, []);
        Assert.Empty(_logonTimes.GetPermittedLogonTimes(sid));
        // An SID with no local account makes both reading and writing throw.
        Assert.Throws<InvalidOperationException>(() => _logonTimes.GetPermittedLogonTimes("S-1-5-21-0-0-0-1"));
        Assert.Throws<InvalidOperationException>(() => _logonTimes.SetPermittedLogonTimes("S-1-5-21-0-0-0-1", slots));
    }

    [Fact]
    public void LogonHoursReadTheBitmapInTheHostsBitOrder()
    {
        var user = CreateUser();
        // Bit 0 of byte 0 is Sunday 0:00; byte 4 and the two low bits of byte 5 are Monday 8:00-18:00.
        user.PermittedLogonTimes = new byte[21];
        // 21 bytes hold 168 hourly bits, one week. Monday starts at bit 24, byte 3. Byte 4 bit 0
        // is bit 32, Monday 8:00, and its eight bits run to 16:00. The two bits of byte 5 add
        // 16:00 and 17:00, so the slot ends at 18:00.
        user.PermittedLogonTimes[4] = 0xFF;
        user.PermittedLogonTimes[5] = 0x03;
        user.Save();

        var slot = Assert.Single(_logonTimes.GetPermittedLogonTimes(user.Sid!.Value));
        // Writing the decoded slot back must reproduce the same bytes, which the last assert
        // checks against a fresh lookup of the account.
        _logonTimes.SetPermittedLogonTimes(user.Sid.Value, [slot]);

        Assert.Equal((Day.Monday, TimeSpan.FromHours(8), TimeSpan.FromHours(18)), (slot.Day, slot.Start, slot.End));
        Assert.Equal(user.PermittedLogonTimes, UserPrincipal.FindByIdentity(user.Context, IdentityType.Sid, user.Sid.Value)!.PermittedLogonTimes);
    }
}
