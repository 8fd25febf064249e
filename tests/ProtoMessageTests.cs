/*
 * Checks that generated protobuf messages for operator, user, node and target types survive binary
 * and JSON round trips. Optional and wrapper fields must keep their set or unset state. The
 * descriptor checks tie each message type to the file descriptor that declares it.
 */
using DraneNix.Mesh.Master.Grpc.Operator.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Ralriro.Common.Node;
using Ralriro.Common.Target;
using ProtoUser = Ralriro.Common.User;

namespace DraneNix.Tests;

public class ProtoMessageTests
{
    /// <summary>
    /// Parses the binary form and the JSON form, asserts each equals the original, and returns the
    /// copy parsed from JSON for further checks.
    /// </summary>
    private static T RoundTrip<T>(T message) where T : IMessage<T>, new()
    {
        var parser = new MessageParser<T>(() => new T());
        var fromBytes = parser.ParseFrom(message.ToByteArray());
        Assert.Equal(message, fromBytes);

        var json = JsonFormatter.Default.Format(message);
        var fromJson = JsonParser.Default.Parse<T>(json);
        Assert.Equal(message, fromJson);
        return fromJson;
    }

    [Fact]
    public void OperatorMessagesRoundTripThroughBytesAndJson()
    {
        var request = new AssignPolicyRequest
        {
            PolicyHash = "h1",
            Target = new Target { UserOnAgent = new UserOnAgentTArget { AgentId = "a1", UserSid = "S-1-5-21-1" } },
            Selection = new PolicySelection
            {
                Value = "1",
                ListKeys = { "k" },
                Elements = { new PolicyElementSelection { IdName = "e", Childs = { new PolicyElementItemSelection { IdName = "i", Value = "v" } } } }
            }
        };

        var back = RoundTrip(request);

        // The oneof must come back on the UserOnAgent case, and JSON names that field userOnAgent.
        Assert.Equal(Target.TargetOneofCase.UserOnAgent, back.Target.TargetCase);
        Assert.Equal("i", back.Selection.Elements[0].Childs[0].IdName);
        Assert.Same(OperatorReflection.Descriptor, AssignPolicyRequest.Descriptor.File);
        Assert.Same(TargetReflection.Descriptor, Target.Descriptor.File);
        Assert.Contains("userOnAgent", JsonFormatter.Default.Format(request));
    }

    [Fact]
    public void UserAndNodeMessagesKeepOptionalWrapperAndTimestampFields()
    {
        var user = new ProtoUser.UserInfo
        {
            Name = "alice",
            AccountType = ProtoUser.UserAccountType.Local,
            DisplayName = "Alice",
            LastLogon = Timestamp.FromDateTime(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc))
        };
        var node = new NodeFullInfo
        {
            SystemInfo = new NodeSystemInfo { HostName = "host", Disks = { "C:" } },
            Users = { user },
            LastBootTime = Timestamp.FromDateTime(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc))
        };
        var request = new ProtoUser.UserRequest { SamAccountName = "alice", DisplayName = "Alice", Enabled = false };
        var details = new PolicyDetailsElement { Id = 1, MaxLength = 0 };

        var nodeBack = RoundTrip(node);
        var requestBack = RoundTrip(request);
        var detailsBack = RoundTrip(details);

        // DisplayName was set and Email never was, so presence must survive the round trip of the
        // enclosing node message.
        Assert.True(nodeBack.Users[0].HasDisplayName);
        Assert.False(nodeBack.Users[0].HasEmail);
        Assert.Equal(user.LastLogon, nodeBack.Users[0].LastLogon);
        // Enabled set to false comes back as false rather than unset, and the untouched
        // Description reads null.
        Assert.Equal(false, requestBack.Enabled);
        Assert.Null(requestBack.Description);
        // MaxLength set to 0 comes back as 0, while MaxValue, never set, stays null.
        Assert.Equal(0, detailsBack.MaxLength);
        Assert.Null(detailsBack.MaxValue);
        Assert.Same(NodeReflection.Descriptor, NodeFullInfo.Descriptor.File);
        Assert.Same(ProtoUser.UserReflection.Descriptor, ProtoUser.UserInfo.Descriptor.File);
    }
}
