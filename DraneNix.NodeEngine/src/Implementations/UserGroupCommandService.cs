/*
 * Creates, renames and deletes local groups on the Windows machine and changes their user
 * membership, using System.DirectoryServices.AccountManagement against the machine's own account
 * store. Each public method opens a logging scope naming the group and user, logs the attempt, and
 * on any failure logs the exception and rethrows it unchanged. Groups are found by SAM account
 * name through FindGroupBySamName, and users through FindUserBySamName. A name that matches
 * nothing becomes an InvalidOperationException. Changes take effect only when Save or Delete is
 * called on the principal.
 */
using System.DirectoryServices.AccountManagement;
using DraneNix.Core.Models.User;
using DraneNix.NodeEngine.Implementations;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace DraneNix.NodeEngine.Implementations;
 
 /// <summary>
 /// Marked Windows-only because the machine PrincipalContext it relies on is available only there;
 /// the platform analyzer warns callers built for other systems.
 /// </summary>
 [SupportedOSPlatform("windows")]
 public sealed class UserGroupCommandService : IUserGroupCommandService
 {
     private readonly ILogger<UserGroupCommandService> _logger;
 
     public UserGroupCommandService(ILogger<UserGroupCommandService> logger)
     {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
     }
 
     public GroupInfo CreateGroup(CreateGroupRequest request)
     {
         using var scope = _logger.BeginScope("CreateGroup {Group}", request.SamGroupName);
 
         _logger.LogInformation("Creating local group");
 
         try
         {
             using var ctx = new PrincipalContext(ContextType.Machine);
 
             // The group is created as a local-scope security group; nothing exists on the machine
             // until the Save below succeeds.
             using var group = new GroupPrincipal(ctx)
             {
                 SamAccountName = request.SamGroupName,
                 Description = request.Description,
                 IsSecurityGroup = true,
                 GroupScope = GroupScope.Local
             };
 
             group.Save();
 
             _logger.LogInformation("Group successfully created");
 
             // Sid is read with a null-conditional, so GroupInfo.Sid can be null if the saved
             // principal has none.
             return new GroupInfo
             {
                 Name = group.SamAccountName,
                 Sid = group.Sid?.Value
             };
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Failed to create group");
             throw;
         }
     }
     public void UpdateGroup(UpdateGroupRequest request)
     {
         using var scope = _logger.BeginScope(
             "UpdateGroup Current={CurrentGroup} New={NewGroup}", request.CurrentSamGroupName, request.NewSamGroupName);
 
         _logger.LogInformation("Updating local group");
 
         try
         {
             var group = FindGroupBySamName(request.CurrentSamGroupName);
             // The group is found by its current name, then SamAccountName and Name are both set
             // to the new value so the two stay equal after a rename. Description is always
             // overwritten with the request's value, so callers must resend it to keep it.
             group.SamAccountName = request.NewSamGroupName;
             group.Name = request.NewSamGroupName;
             group.Description = request.Description;
             group.Save();
 
             _logger.LogInformation("Group successfully updated");
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Failed to update group");
             throw;
         }
     }
     public void DeleteGroup(string samGroupName)
     {
         using var scope = _logger.BeginScope("DeleteGroup {Group}", samGroupName);
 
         _logger.LogInformation("Deleting local group");
 
         try
         {
             var group = FindGroupBySamName(samGroupName);
             // Delete removes the group from the machine at once; a missing group has already
             // thrown in FindGroupBySamName.
             group.Delete();
 
             _logger.LogInformation("Group successfully deleted");
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Failed to delete group");
             throw;
         }
     }
     public void AddUserToGroup(string userSamAccountName, string samGroupName)
     {
         using var scope = _logger.BeginScope(
             "AddUserToGroup User={User} Group={Group}",
             userSamAccountName,
             samGroupName);
 
         _logger.LogInformation("Adding user to group");
 
         try
         {
             using var ctx = new PrincipalContext(ContextType.Machine);
 
             var group = FindGroupBySamName(samGroupName);
             // The user is looked up in the machine context opened above, so only local accounts
             // are found.
             using var user = FindUserBySamName(ctx, userSamAccountName);
 
             // Checking membership first makes the call idempotent: an existing member causes no
             // Save and no error.
             if (!group.Members.Contains(user))
             {
                 group.Members.Add(user);
                 group.Save();
             }
 
             _logger.LogInformation("User successfully added to group");
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Failed to add user to group");
             throw;
         }
     }
     public void RemoveUserFromGroup(string userSamAccountName, string samGroupName)
     {
         using var scope = _logger.BeginScope(
             "RemoveUserFromGroup User={User} Group={Group}",
             userSamAccountName,
             samGroupName);
 
         _logger.LogInformation("Removing user from group");
 
         try
         {
             using var ctx = new PrincipalContext(ContextType.Machine);
 
             var group = FindGroupBySamName(samGroupName);
             using var user = FindUserBySamName(ctx, userSamAccountName);
 
             // In the same way, a user who is not a member is left alone without saving, so
             // removing twice does not fail.
             if (group.Members.Contains(user))
             {
                 group.Members.Remove(user);
                 group.Save();
             }
 
             _logger.LogInformation("User successfully removed from group");
         }
         catch (Exception ex)
         {
             _logger.LogError(ex, "Failed to remove user from group");
             throw;
         }
     }
     private GroupPrincipal FindGroupBySamName(string samGroupName)
     {
         // Opens its own machine context for each lookup, so the returned group is bound to that
         // context rather than to the caller's.
         var ctx = new PrincipalContext(ContextType.Machine);
 
         var group = GroupPrincipal.FindByIdentity(
             ctx,
             IdentityType.SamAccountName,
             samGroupName
         );
 
         if (group is null)
         {
             _logger.LogWarning("Group not found: {Group}", samGroupName);
             throw new InvalidOperationException($"Group '{samGroupName}' not found");
         }
 
         return group;
     }
 
     private static UserPrincipal FindUserBySamName(PrincipalContext ctx, string samAccountName)
     {
         var user = UserPrincipal.FindByIdentity(
             ctx,
             IdentityType.SamAccountName,
             samAccountName
         );
 
         // A missing user throws without a log entry here; the caller's catch block logs it.
         if (user is null)
             throw new InvalidOperationException($"User '{samAccountName}' not found");
 
         return user;
     }
 }
