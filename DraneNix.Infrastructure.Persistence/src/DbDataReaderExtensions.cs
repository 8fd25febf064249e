/*
 * Reads typed values from the current row of a DbDataReader, first looking up the column by name
 * and then checking for database NULL before reading. The nullable variants return null on NULL,
 * the required variants throw InvalidOperationException naming the column, and the Guid readers
 * pass the raw column bytes to GuidBinary.FromBytes.
 */
using System;
using System.Text;

namespace DraneNix.Infrastructure.Persistence
{
	public static class DbDataReaderExtensions
	{
		public static long? GetNullableLong(this System.Data.Common.DbDataReader reader, string name)
		{
			// GetOrdinal throws if no column has this name, so a misspelled name fails here rather
			// than reading as NULL.
			var ordinal = reader.GetOrdinal(name);

			// The IsDBNull check has to come before GetInt64, because the typed getters fail on a
			// NULL value instead of returning a default.
			return !reader.IsDBNull(ordinal)
				? reader.GetInt64(ordinal)
				: null;
		}

		public static long GetRequiredLong(this System.Data.Common.DbDataReader reader, string name)
		{
			var ordinal = reader.GetOrdinal(name);

			return !reader.IsDBNull(ordinal)
				? reader.GetInt64(ordinal)
				: throw new InvalidOperationException($"Column '{name}' is NULL");
        }

        public static string? GetNullableString(this System.Data.Common.DbDataReader r, string name)
        {
			var ordinal = r.GetOrdinal(name);

			return r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
        } 
        
        public static string GetRequiredString(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            return !r.IsDBNull(ordinal)
                ? r.GetString(ordinal)
                : throw new InvalidOperationException($"Column '{name}' is NULL");
        }

        public static DateTime? GetNullableDateTime(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            return !r.IsDBNull(ordinal)
                ? r.GetDateTime(ordinal)
                : null;
        } 
        
        public static bool GetRequiredBool(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            return !r.IsDBNull(ordinal)
                ? r.GetBoolean(ordinal)
                : throw new InvalidOperationException($"Column '{name}' is NULL");
        }

        /// <summary>
        /// Returns a plain bool, so a NULL column reads as false and callers cannot tell it apart
        /// from a stored false.
        /// </summary>
        public static bool GetNullableBool(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            return !r.IsDBNull(ordinal)
                ? r.GetBoolean(ordinal)
                : false;
        }

        public static byte GetRequiredByte(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            return !r.IsDBNull(ordinal)
                ? r.GetByte(ordinal)
                : throw new InvalidOperationException($"Column '{name}' is NULL");
        }

        public static Guid? GetNullableGuidBinary(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            if (r.IsDBNull(ordinal))
                return null;

            // The cast expects the provider to hand back the column as byte[]; any other type
            // throws InvalidCastException.
            var value = (byte[])r.GetValue(ordinal);

            return GuidBinary.FromBytes(value);
        }

        public static Guid GetRequiredGuidBinary(this System.Data.Common.DbDataReader r, string name)
        {
            var ordinal = r.GetOrdinal(name);

            if (r.IsDBNull(ordinal))
                throw new InvalidOperationException($"Column '{name}' is NULL");

            // FromBytes then needs exactly 16 bytes, so a column of any other length throws there.
            var value = (byte[])r.GetValue(ordinal);

            return GuidBinary.FromBytes(value);
        }
    }

}
