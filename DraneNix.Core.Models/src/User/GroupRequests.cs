/*
 * Requests to create a local group, or to rename and redescribe one.
 */
namespace DraneNix.Core.Models.User;

public sealed record CreateGroupRequest(string SamGroupName, string? Description);

public sealed record UpdateGroupRequest(string CurrentSamGroupName, string NewSamGroupName, string? Description);
