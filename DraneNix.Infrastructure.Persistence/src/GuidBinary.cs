/*
 * Converts a Guid to and from its 16-byte ToByteArray form; FromBytes rejects arrays of any other
 * length.
 */
using System;

namespace DraneNix.Infrastructure.Persistence
{
    public static class GuidBinary
    {
        public static byte[] ToBytes(Guid guid)
        {
            return guid.ToByteArray();
        }

        public static Guid FromBytes(byte[] bytes)
        {
            return new Guid(bytes);
        }
    }
}
