namespace DraneNix.Core.Models
{
    /// <summary>
    /// The role a node plays in the mesh.
    /// </summary>
    public enum NodeRole
    {
        Agent,
        Master
    }
}
