/*
 * Builds, once per process, the protobuf file descriptor for the target message types and exposes
 * it through a read-only property. The static constructor joins an embedded base64 text into one
 * string and decodes it into serialized descriptor bytes. It then passes those bytes to
 * Google.Protobuf together with a table that pairs each generated CLR class with its parser and
 * its property and oneof names. Because C# runs the static constructor before any static member is
 * first used, the descriptor is always built before the getter can return it.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ralriro.Common.Target {

  /// <summary>Holder for reflection information generated from Proto/common/target.proto</summary>
  public static class TargetReflection {

    #region Descriptor
    /// <summary>File descriptor for Proto/common/target.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field set by the static constructor. If that constructor threw, this access
      // and every later one fail with a TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never changed afterwards, so all callers share
    /// one descriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once and blocks other threads until it finishes. The steps
    /// must run in order: the bytes have to be decoded before the descriptor can be built from
    /// them.
    /// </summary>
    static TargetReflection() {
      // The chunks are concatenated before decoding because base64 must be decoded as one
      // continuous string, not chunk by chunk. If the text were not valid base64, FromBase64String
      // would throw a FormatException, which would surface as a type initialization failure.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChlQcm90by9jb21tb24vdGFyZ2V0LnByb3RvEhZsYWJvcmF0by5jb21tb24u",
            "dGFyZ2V0Ip0GCgZUYXJnZXQSNgoGZ2xvYmFsGAEgASgLMiQubGFib3JhdG8u",
            "Y29tbW9uLnRhcmdldC5HbG9iYWxUYXJnZXRIABI0CgVhZ2VudBgCIAEoCzIj",
            "LmxhYm9yYXRvLmNvbW1vbi50YXJnZXQuQWdlbnRUYXJnZXRIABIyCgR1c2Vy",
            "GAMgASgLMiIubGFib3JhdG8uY29tbW9uLnRhcmdldC5Vc2VyVGFyZ2V0SAAS",
            "PgoGY2xpZW50GAQgASgLMiwubGFib3JhdG8uY29tbW9uLnRhcmdldC5UYWN0",
            "aWNhbENsaWVudFRhcmdldEgAEkAKB2NsaWVudHMYBSABKAsyLS5sYWJvcmF0",
            "by5jb21tb24udGFyZ2V0LlRhY3RpY2FsQ2xpZW50c1RhcmdldEgAEjoKBHNp",
            "dGUYBiABKAsyKi5sYWJvcmF0by5jb21tb24udGFyZ2V0LlRhY3RpY2FsU2l0",
            "ZVRhcmdldEgAEjwKBXNpdGVzGAcgASgLMisubGFib3JhdG8uY29tbW9uLnRh",
            "cmdldC5UYWN0aWNhbFNpdGVzVGFyZ2V0SAASNwoGYWdlbnRzGAggASgLMiUu",
            "bGFib3JhdG8uY29tbW9uLnRhcmdldC5BZ2dlbnRzVGFyZ2V0SAASOgoIY29t",
            "YmluZWQYCSABKAsyJi5sYWJvcmF0by5jb21tb24udGFyZ2V0LkNvbWJpbmVk",
            "VGFyZ2V0SAASNAoFZ3JvdXAYCiABKAsyIy5sYWJvcmF0by5jb21tb24udGFy",
            "Z2V0Lkdyb3VwVGFyZ2V0SAASNgoGZ3JvdXBzGAsgASgLMiQubGFib3JhdG8u",
            "Y29tbW9uLnRhcmdldC5Hcm91cHNUYXJnZXRIABJECg1hZ2VudENhdGVnb3J5",
            "GAwgASgLMisubGFib3JhdG8uY29tbW9uLnRhcmdldC5BZ2VudENhdGVnb3J5",
            "VGFyZ2V0SAASQgoNdXNlcl9vbl9hZ2VudBgNIAEoCzIpLmxhYm9yYXRvLmNv",
            "bW1vbi50YXJnZXQuVXNlck9uQWdlbnRUQXJnZXRIAEIICgZ0YXJnZXQiHgoL",
            "R3JvdXBUYXJnZXQSDwoHZ3JvdXBJZBgBIAEoCSIgCgxHcm91cHNUYXJnZXQS",
            "EAoIZ3JvdXBJZHMYASADKAkiKQoUVGFjdGljYWxDbGllbnRUYXJnZXQSEQoJ",
            "Y2xpZW50X2lkGAEgASgDIlYKFVRhY3RpY2FsQ2xpZW50c1RhcmdldBI9Cgdj",
            "bGllbnRzGAEgAygLMiwubGFib3JhdG8uY29tbW9uLnRhcmdldC5UYWN0aWNh",
            "bENsaWVudFRhcmdldCIlChJUYWN0aWNhbFNpdGVUYXJnZXQSDwoHc2l0ZV9p",
            "ZBgBIAEoAyJQChNUYWN0aWNhbFNpdGVzVGFyZ2V0EjkKBXNpdGVzGAEgAygL",
            "MioubGFib3JhdG8uY29tbW9uLnRhcmdldC5UYWN0aWNhbFNpdGVUYXJnZXQi",
            "RAoNQWdnZW50c1RhcmdldBIzCgZhZ2VudHMYASADKAsyIy5sYWJvcmF0by5j",
            "b21tb24udGFyZ2V0LkFnZW50VGFyZ2V0IvMBCg5Db21iaW5lZFRhcmdldBJD",
            "CgdjbGllbnRzGAEgASgLMi0ubGFib3JhdG8uY29tbW9uLnRhcmdldC5UYWN0",
            "aWNhbENsaWVudHNUYXJnZXRIAIgBARI/CgVzaXRlcxgCIAEoCzIrLmxhYm9y",
            "YXRvLmNvbW1vbi50YXJnZXQuVGFjdGljYWxTaXRlc1RhcmdldEgBiAEBEjoK",
            "BmFnZW50cxgDIAEoCzIlLmxhYm9yYXRvLmNvbW1vbi50YXJnZXQuQWdnZW50",
            "c1RhcmdldEgCiAEBQgoKCF9jbGllbnRzQggKBl9zaXRlc0IJCgdfYWdlbnRz",
            "Ig4KDEdsb2JhbFRhcmdldCIfCgtBZ2VudFRhcmdldBIQCghhZ2VudF9pZBgB",
            "IAEoCSIvCgpVc2VyVGFyZ2V0EhAKCGFnZW50X2lkGAEgASgJEg8KB3VzZXJf",
            "aWQYAiABKAkiNwoRVXNlck9uQWdlbnRUQXJnZXQSEAoIYWdlbnRfaWQYASAB",
            "KAkSEAoIdXNlcl9zaWQYAiABKAkiKgoTQWdlbnRDYXRlZ29yeVRhcmdldBIT",
            "CgtjYXRlZ29yeV9pZBgBIAEoA2IGcHJvdG8z"));
      // The empty array means the descriptor is built with no dependency files. The two leading
      // nulls pass no top-level enum or extension info. Each inner entry lists a CLR type, its
      // parser, its property names in field order, and its oneof names. Google.Protobuf matches
      // these entries to the messages in the data by position, so reordering them would pair types
      // with the wrong descriptors. For example, Target lists 13 property names and one oneof
      // name, Target. CombinedTarget lists Clients, Sites and Agents both as properties and as
      // oneof names. GlobalTarget lists null for both, meaning it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.Target), global::Ralriro.Common.Target.Target.Parser, new[]{ "Global", "Agent", "User", "Client", "Clients", "Site", "Sites", "Agents", "Combined", "Group", "Groups", "AgentCategory", "UserOnAgent" }, new[]{ "Target" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.GroupTarget), global::Ralriro.Common.Target.GroupTarget.Parser, new[]{ "GroupId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.GroupsTarget), global::Ralriro.Common.Target.GroupsTarget.Parser, new[]{ "GroupIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.TacticalClientTarget), global::Ralriro.Common.Target.TacticalClientTarget.Parser, new[]{ "ClientId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.TacticalClientsTarget), global::Ralriro.Common.Target.TacticalClientsTarget.Parser, new[]{ "Clients" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.TacticalSiteTarget), global::Ralriro.Common.Target.TacticalSiteTarget.Parser, new[]{ "SiteId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.TacticalSitesTarget), global::Ralriro.Common.Target.TacticalSitesTarget.Parser, new[]{ "Sites" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.AggentsTarget), global::Ralriro.Common.Target.AggentsTarget.Parser, new[]{ "Agents" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.CombinedTarget), global::Ralriro.Common.Target.CombinedTarget.Parser, new[]{ "Clients", "Sites", "Agents" }, new[]{ "Clients", "Sites", "Agents" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.GlobalTarget), global::Ralriro.Common.Target.GlobalTarget.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.AgentTarget), global::Ralriro.Common.Target.AgentTarget.Parser, new[]{ "AgentId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.UserTarget), global::Ralriro.Common.Target.UserTarget.Parser, new[]{ "AgentId", "UserId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.UserOnAgentTArget), global::Ralriro.Common.Target.UserOnAgentTArget.Parser, new[]{ "AgentId", "UserSid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.Target.AgentCategoryTarget), global::Ralriro.Common.Target.AgentCategoryTarget.Parser, new[]{ "CategoryId" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
