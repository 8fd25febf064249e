// Composes the directory services over a MariaDB loaded with the node engine's schema.sql, creates a
// small data set and prints the category tree, a group tree and one user's effective groups and
// agents. Usage: dotnet run --project examples/DirectoryExample -- "<connection string>"
using DraneNix.Core.Models.Node.Domain;
using DraneNix.Core.Models.User.Domain;
using DraneNix.NodeEngine.Application;
using DraneNix.NodeEngine.Application.Abstractions;
using DraneNix.NodeEngine.Application.Services;
using DraneNix.NodeEngine.Persistence;
using DraneNix.NodeEngine.Persistence.MariaDB;
using DraneNix.NodeEngine.Persistence.Mappers;
using Microsoft.Extensions.Logging.Abstractions;

// Exactly one argument, the connection string, is accepted; anything else prints the usage line
// and exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: DirectoryExample \"Server=...;Database=...;User ID=...;Password=...\"");
    return 2;
}

var ct = CancellationToken.None;
// One connection factory backs all three repositories, and the user and group repositories each
// take both entity mappers.
var factory = new MariaDBConnectionFactory(args[0]);
var userMapper = new UserEntityMapper();
var groupMapper = new GroupEntityMapper();
var users = new UserService(new MariaDBUserRepository(factory, userMapper, groupMapper), NullLogger<UserService>.Instance);
IGroupService groups = new GroupService(new MariaDBGroupRepository(factory, groupMapper, userMapper), NullLogger<GroupService>.Instance);
var categories = new AgentCategoryService(
    new MariaDBAgentCategoryRepository(factory, new AgentCategoryEntityMapper()), NullLogger<AgentCategoryService>.Instance);

// CreateAsync returns the new category's id, which becomes Madrid's ParentId; Madrid has no
// children, so it may take an agent, up to its limit of 5.
var offices = await categories.CreateAsync(new AgentCategoryEntity { Name = "Offices", MaxAgents = 10 }, ct);
var madrid = await categories.CreateAsync(new AgentCategoryEntity { Name = "Madrid", ParentId = offices, MaxAgents = 5 }, ct);
await categories.AddAgentAsync(madrid, "agent-madrid-01", ct);

// Group ids are made here, not by the database, so staff.Id can name the parent of Engineers,
// passed as text, while null makes Staff a root.
var staff = new GroupEntity { Id = Guid.NewGuid(), Name = "Staff" };
var engineers = new GroupEntity { Id = Guid.NewGuid(), Name = "Engineers" };
await groups.CreateAsync(staff, null, ct);
await groups.CreateAsync(engineers, staff.Id.ToString(), ct);
await groups.SetGroupAgentAsync(staff.Id!.Value, "agent-office-01", ct);

var alice = await users.CreateAsync(new UserEntity { Name = "alice", SamAccountName = "alice", IsEnabled = true }, ct);
// alice joins only Engineers; her effective groups are expected to include Staff as well, as the
// parent of Engineers.
await users.SetUserGroupsAsync(alice, [engineers.Id!.Value], ct);
await users.SetUserAgentAsync(alice, "agent-laptop-07", "S-1-5-21-1000-1001", ct);

Console.WriteLine("Agent categories:");
// GetFullTreeAsync returns every root in the database, so the filter prints only the tree this run
// made.
foreach (var root in (await categories.GetFullTreeAsync(ct)).Where(n => n.Category.Id == offices))
    await PrintCategory(root, 1);

Console.WriteLine("Groups:");
foreach (var root in (await groups.GetFullTreeAsync(ct)).Where(n => n.Group.Id == staff.Id))
    await PrintGroup(root, 1);

Console.WriteLine("alice's effective groups: " + string.Join(", ", (await users.GetUserEffectiveGroupsAsync(alice, ct)).Select(g => g.Name)));
// Agents are sorted so the printed order is fixed.
Console.WriteLine("alice's effective agents: " + string.Join(", ", (await users.GetUserEffectiveAgentsAsync(alice, ct)).Order()));
return 0;

// Prints a category and then its children depth-first, indenting two spaces per level and asking
// the service once per node for that category's agents.
async Task PrintCategory(AgentCategoryNode node, int depth)
{
    var agents = await categories.GetCategoryAgentsAsync(node.Category.Id, ct);
    Console.WriteLine($"{new string(' ', depth * 2)}{node.Category.Name} (max {node.Category.MaxAgents}) agents: [{string.Join(", ", agents)}]");
    foreach (var child in node.Children)
        await PrintCategory(child, depth + 1);
}

async Task PrintGroup(GroupNode node, int depth)
{
    // Same walk as PrintCategory, listing each group's own agents.
    var agents = await groups.GetGroupAgentsAsync(node.Group.Id!.Value, ct);
    Console.WriteLine($"{new string(' ', depth * 2)}{node.Group.Name} agents: [{string.Join(", ", agents)}]");
    foreach (var child in node.Children)
        await PrintGroup(child, depth + 1);
}
