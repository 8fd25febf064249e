/*
 * Holds a node's identity; record equality compares all six private fields by value.
 */
using System;

namespace DraneNix.Core.Models
{
    internal record NodeIdentity
    {
        Guid NodeId;
        readonly string Hostname;
        readonly string Fqdn;
        readonly string Ip;
        NodeRole Role;
        readonly string Domain;
    }
}
