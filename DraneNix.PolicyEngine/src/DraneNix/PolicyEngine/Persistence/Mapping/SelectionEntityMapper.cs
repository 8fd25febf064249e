/*
 * Converts policy selection trees both ways between the gRPC operator messages and the core policy
 * model. Each public method maps the top-level value and list keys, then passes the elements to
 * private overloads of the same name. C# picks each overload by the element type of the child
 * collection. A null top-level selection becomes a bare selection whose Value encodes the optional
 * state flag.
 */
using Google.Protobuf.Collections;
using DraneNix.Core.Models.Policy;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace DraneNix.PolicyEngine.Persistence.Mapping
{
    public static class SelectionEntityMapper
    {
        #region FromProto
        /// <summary>
        /// The key list in the result is a new list copied from the message's repeated field.
        /// </summary>
        public static PolicySelection FromProto(DraneNix.Mesh.Master.Grpc.Operator.V1.PolicySelection selection, bool? state = null)
        {
            if (selection == null)
            {
                // Only state true yields "1"; false and an absent state both yield "0", so the two
                // cannot be told apart later.
                var value = state == true ? "1" : "0";
                return new PolicySelection()
                {
                    Value = value,
                };
            }
            else
            {
                return new PolicySelection()
                {
                    Value = selection.Value,
                    ListKeys = selection.ListKeys.ToList(),
                    Elements = selection.Elements.Select(FromProto).ToList()
                };
            }

        }

        /// <summary>
        /// There is no null check, so a null entry in the element collection throws on the Value
        /// read.
        /// </summary>
        private static PolicyElementSelection FromProto(DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementSelection selection)
        {

            return new PolicyElementSelection()
            {
                Value = selection.Value,
                IdName = selection.IdName,
                Childs = selection.Childs.Select(FromProto).ToList()
            };

        }
        /// <summary>
        /// Recurses into Childs until it reaches a node with an empty child list, so deep trees
        /// recurse equally deep.
        /// </summary>
        private static DraneNix.Core.Models.Policy.PolicyElementItemSelection FromProto(DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementItemSelection selection)
        {

            return new PolicyElementItemSelection()
            {
                Value = selection.Value,
                IdName = selection.IdName,
                Childs = selection.Childs.Select(FromProto).ToList()
            };

        }
        #endregion


        #region ToProto
        /// <summary>
        /// Mirrors the public FromProto: a null model selection gives a message with only Value "1"
        /// for state true, otherwise "0".
        /// </summary>
        public static DraneNix.Mesh.Master.Grpc.Operator.V1.PolicySelection ToProto(PolicySelection selection, bool? state = null)
        {
            if (selection == null)
            {
                var value = state == true ? "1" : "0";
                return new DraneNix.Mesh.Master.Grpc.Operator.V1.PolicySelection()
                {
                    Value = value,
                };
            }
            else
            {
                return new DraneNix.Mesh.Master.Grpc.Operator.V1.PolicySelection()
                {
                    Value = selection.Value,
                    ListKeys = { selection.ListKeys.ToList() },
                    Elements = { selection.Elements.Select(ToProto).ToList() }
                };
            }

        }

        private static DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementSelection ToProto(DraneNix.Core.Models.Policy.PolicyElementSelection selection)
        {

            return new DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementSelection()
            {
                Value = selection.Value,
                IdName = selection.IdName,
                Childs = { selection.Childs.Select(ToProto).ToList() }
            };

        }
        private static DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementItemSelection ToProto(DraneNix.Core.Models.Policy.PolicyElementItemSelection selection)
        {

            return new DraneNix.Mesh.Master.Grpc.Operator.V1.PolicyElementItemSelection()
            {
                Value = selection.Value,
                IdName = selection.IdName,
                Childs = { selection.Childs.Select(ToProto).ToList() }
            };

        }
        #endregion
    }
}
