/*
 * Builds the protobuf file descriptor for the node messages once and exposes it through a static
 * property. The static constructor decodes an embedded base64 blob into serialized descriptor
 * bytes. It then links those bytes with the user, Empty and Timestamp descriptors they depend on,
 * and maps each message to its CLR type, parser and property names. Reflection over NodeSystemInfo
 * or NodeFullInfo reaches its metadata through this descriptor.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ralriro.Common.Node {

  /// <summary>Holder for reflection information generated from Proto/common/node.proto</summary>
  public static partial class NodeReflection {
    #region Descriptor
    /// <summary>File descriptor for Proto/common/node.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Accessing this property runs the static constructor first, so callers receive the fully
      // built descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static NodeReflection() {
      // The concatenated pieces form one base64 text, and FromBase64String throws FormatException
      // if that text is malformed.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChdQcm90by9jb21tb24vbm9kZS5wcm90bxIUbGFib3JhdG8uY29tbW9uLm5v",
            "ZGUaF1Byb3RvL2NvbW1vbi91c2VyLnByb3RvGhtnb29nbGUvcHJvdG9idWYv",
            "ZW1wdHkucHJvdG8aH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8i",
            "vQEKDk5vZGVTeXN0ZW1JbmZvEg4KBm5vZGVJZBgBIAEoCRIQCghob3N0TmFt",
            "ZRgCIAEoCRIRCglvc1ZlcnNpb24YAyABKAkSCwoDY3B1GAQgASgJEg0KBXJh",
            "bUdiGAUgASgFEg0KBWRpc2tzGAYgAygJEgsKA2dwdRgHIAMoCRITCgtpcEFk",
            "ZHJlc3NlcxgIIAMoCRIUCgxtYWNBZGRyZXNzZXMYCSADKAkSEwoLbW90aGVy",
            "Ym9hcmQYCiABKAki0wIKDE5vZGVGdWxsSW5mbxI4CgpzeXN0ZW1JbmZvGAEg",
            "ASgLMiQubGFib3JhdG8uY29tbW9uLm5vZGUuTm9kZVN5c3RlbUluZm8SLQoF",
            "dXNlcnMYAiADKAsyHi5sYWJvcmF0by5jb21tb24udXNlci5Vc2VySW5mbxIv",
            "CgZncm91cHMYAyADKAsyHy5sYWJvcmF0by5jb21tb24udXNlci5Hcm91cElu",
            "Zm8SMAoMbGFzdEJvb3RUaW1lGAQgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRp",
            "bWVzdGFtcBIUCgxtYW51ZmFjdHVyZXIYBSABKAkSDQoFbW9kZWwYBiABKAkS",
            "FwoPZmlybXdhcmVWZXJzaW9uGAcgASgJEhAKCHRpbWVab25lGAggASgJEhYK",
            "DmlzRG9tYWluSm9pbmVkGAkgASgIEg8KB25vZGVfaWQYCiABKAliBnByb3Rv",
            "Mw=="));
      // The two type entries are matched to the descriptor's messages by position, and each name
      // array is matched to that message's fields in order, so reordering either one breaks the
      // mapping. Reading the dependency descriptors here can run their own static constructors
      // first.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Ralriro.Common.User.UserReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Node.NodeSystemInfo), global::Ralriro.Common.Node.NodeSystemInfo.Parser, new[]{ "NodeId", "HostName", "OsVersion", "Cpu", "RamGb", "Disks", "Gpu", "IpAddresses", "MacAddresses", "Motherboard" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Node.NodeFullInfo), global::Ralriro.Common.Node.NodeFullInfo.Parser, new[]{ "SystemInfo", "Users", "Groups", "LastBootTime", "Manufacturer", "Model", "FirmwareVersion", "TimeZone", "IsDomainJoined", "NodeId" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
