/*
 * Declares an empty internal class in the Operator.V1 namespace.
 */
using DraneNix.Core.Models.Policy;
using CatalogoDePolitica = DraneNix.Core.Models.Policy.Policy;
namespace Operator.V1
{
    internal class PolicyElementSelection
    {

    }
}
