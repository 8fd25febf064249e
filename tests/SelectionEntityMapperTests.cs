/*
 * Tests the mapper between the operator protobuf selection and the policy model. A three-level
 * nesting maps to the model and back to an equal message. A null selection becomes a value chosen
 * by the state flag.
 */
using DraneNix.PolicyEngine.Persistence.Mapping;
using Model = DraneNix.Core.Models.Policy;
using Proto = DraneNix.Mesh.Master.Grpc.Operator.V1;

namespace DraneNix.Tests;

public class SelectionEntityMapperTests
{
    [Fact]
    public void MapsNestedSelectionsBothWays()
    {
        var proto = new Proto.PolicySelection
        {
            Value = "1",
            ListKeys = { "a", "b" },
            Elements =
            {
                new Proto.PolicyElementSelection
                {
                    IdName = "list", Value = "x",
                    Childs = { new Proto.PolicyElementItemSelection { IdName = "item", Value = "y", Childs = { new Proto.PolicyElementItemSelection { IdName = "deep", Value = "z" } } } }
                }
            }
        };

        Model.PolicySelection model = SelectionEntityMapper.FromProto(proto);

        Assert.Equal(["a", "b"], model.ListKeys);
        Assert.Equal("deep", model.Elements[0].Childs[0].Childs[0].IdName);
        // Equality with the source shows that list keys and every nested child survive the return
        // trip.
        Assert.Equal(proto, SelectionEntityMapper.ToProto(model));
    }

    [Fact]
    public void NullSelectionIsOneOnlyWhenStateIsTrue()
    {
        Assert.Equal("1", SelectionEntityMapper.FromProto(null!, true).Value);
        Assert.Equal("0", SelectionEntityMapper.FromProto(null!, false).Value);
        // With no state given, a null selection maps to 0.
        Assert.Equal("0", SelectionEntityMapper.FromProto(null!).Value);
        Assert.Equal("1", SelectionEntityMapper.ToProto(null!, true).Value);
        // ToProto follows the same rule: only true gives 1, and a null state gives 0.
        Assert.Equal("0", SelectionEntityMapper.ToProto(null!, null).Value);
    }
}
