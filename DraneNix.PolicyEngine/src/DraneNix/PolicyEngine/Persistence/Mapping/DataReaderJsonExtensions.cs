/*
 * Enables nullable annotations and declares an empty internal class in the persistence mapping
 * namespace.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Data.Common;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;

namespace DraneNix.PolicyEngine.Persistence.Mapping;

internal class DataReaderJsonExtensions
{
}
