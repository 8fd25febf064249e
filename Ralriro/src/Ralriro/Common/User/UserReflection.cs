/*
 * Builds and exposes the protobuf file descriptor for the user messages. The descriptor is built
 * from serialized bytes embedded in the code, linked to the Timestamp and wrapper well-known-type
 * descriptors, and bound to this namespace's enum and message classes. The static constructor does
 * all of this once, before the Descriptor property is first read. After that the descriptor is
 * read-only shared state, used by the message types' reflection and parsing.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ralriro.Common.User;

/// <summary>Holder for reflection information generated from Proto/common/user.proto</summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
public static class UserReflection {

  #region Descriptor
  /// <summary>File descriptor for Proto/common/user.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // The runtime runs the static constructor before this getter can execute, so callers never see
    // the field unset. If construction threw, every access fails with a
    // TypeInitializationException instead of returning null.
    get { return descriptor; }
  }
  /// <summary>
  /// Assigned only inside the static constructor and never replaced, so every caller gets the same
  /// descriptor instance.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// The runtime runs a static constructor at most once per type and serializes concurrent first
  /// accesses, so no locking is needed around the assignment below.
  /// </summary>
  static UserReflection() {
    // The string chunks are joined before decoding. Base64 is decoded as one stream, so only the
    // joined text is valid input. Any damaged chunk makes FromBase64String throw a FormatException
    // during type initialization, which leaves the whole type unusable.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "ChdQcm90by9jb21tb24vdXNlci5wcm90bxIUbGFib3JhdG8uY29tbW9uLnVz",
          "ZXIaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8aHmdvb2dsZS9w",
          "cm90b2J1Zi93cmFwcGVycy5wcm90byKZBgoIVXNlckluZm8SDAoEbmFtZRgB",
          "IAEoCRIWCg5zYW1BY2NvdW50TmFtZRgCIAEoCRILCgNzaWQYAyABKAkSOgoL",
          "YWNjb3VudFR5cGUYBCABKA4yJS5sYWJvcmF0by5jb21tb24udXNlci5Vc2Vy",
          "QWNjb3VudFR5cGUSEQoJaXNFbmFibGVkGAUgASgIEhAKCGlzTG9ja2VkGAYg",
          "ASgIEhcKD3Bhc3N3b3JkRXhwaXJlZBgHIAEoCBI5ChVhY2NvdW50RXhwaXJh",
          "dGlvbkRhdGUYCCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEi0K",
          "CWxhc3RMb2dvbhgJIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXAS",
          "MwoPcGFzc3dvcmRMYXN0U2V0GAogASgLMhouZ29vZ2xlLnByb3RvYnVmLlRp",
          "bWVzdGFtcBIYCgtkaXNwbGF5TmFtZRgLIAEoCUgAiAEBEhgKC2Rlc2NyaXB0",
          "aW9uGAwgASgJSAGIAQESFgoJZ2l2ZW5OYW1lGA0gASgJSAKIAQESFwoKbWlk",
          "ZGxlTmFtZRgOIAEoCUgDiAEBEhQKB3N1cm5hbWUYDyABKAlIBIgBARISCgVl",
          "bWFpbBgQIAEoCUgFiAEBEhwKD3RlbGVwaG9uZU51bWJlchgRIAEoCUgGiAEB",
          "EhoKDWhvbWVEaXJlY3RvcnkYEiABKAlIB4gBARIXCgpzY3JpcHRQYXRoGBMg",
          "ASgJSAiIAQESFwoKZW1wbG95ZWVJZBgUIAEoCUgJiAEBEi8KBmdyb3VwcxgV",
          "IAMoCzIfLmxhYm9yYXRvLmNvbW1vbi51c2VyLkdyb3VwSW5mb0IOCgxfZGlz",
          "cGxheU5hbWVCDgoMX2Rlc2NyaXB0aW9uQgwKCl9naXZlbk5hbWVCDQoLX21p",
          "ZGRsZU5hbWVCCgoIX3N1cm5hbWVCCAoGX2VtYWlsQhIKEF90ZWxlcGhvbmVO",
          "dW1iZXJCEAoOX2hvbWVEaXJlY3RvcnlCDQoLX3NjcmlwdFBhdGhCDQoLX2Vt",
          "cGxveWVlSWQi7wIKCUdyb3VwSW5mbxIRCgRuYW1lGAEgASgJSACIAQESGAoL",
          "ZGlzcGxheU5hbWUYAiABKAlIAYgBARIeChFkaXN0aW5ndWlzaGVkTmFtZRgD",
          "IAEoCUgCiAEBEhsKDnNhbUFjY291bnROYW1lGAQgASgJSAOIAQESHgoRVXNl",
          "clByaW5jaXBhbE5hbWUYBSABKAlIBIgBARIYCgtkZXNjcmlwdGlvbhgGIAEo",
          "CUgFiAEBEiIKFXN0cnVjdHVyYWxPYmplY3RDbGFzcxgHIAEoCUgGiAEBEhAK",
          "A3NpZBgIIAEoCUgHiAEBQgcKBV9uYW1lQg4KDF9kaXNwbGF5TmFtZUIUChJf",
          "ZGlzdGluZ3Vpc2hlZE5hbWVCEQoPX3NhbUFjY291bnROYW1lQhQKEl9Vc2Vy",
          "UHJpbmNpcGFsTmFtZUIOCgxfZGVzY3JpcHRpb25CGAoWX3N0cnVjdHVyYWxP",
          "YmplY3RDbGFzc0IGCgRfc2lkItUGCgtVc2VyUmVxdWVzdBIYChBzYW1fYWNj",
          "b3VudF9uYW1lGAEgASgJEhAKCHBhc3N3b3JkGAIgASgJEjIKDGRpc3BsYXlf",
          "bmFtZRgDIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIxCgtk",
          "ZXNjcmlwdGlvbhgEIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1",
          "ZRIrCgdlbmFibGVkGAUgASgLMhouZ29vZ2xlLnByb3RvYnVmLkJvb2xWYWx1",
          "ZRI5ChVwYXNzd29yZF9ub3RfcmVxdWlyZWQYBiABKAsyGi5nb29nbGUucHJv",
          "dG9idWYuQm9vbFZhbHVlEj8KG3VzZXJfY2Fubm90X2NoYW5nZV9wYXNzd29y",
          "ZBgHIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5Cb29sVmFsdWUSPAoYc21hcnRj",
          "YXJkX2xvZ29uX3JlcXVpcmVkGAggASgLMhouZ29vZ2xlLnByb3RvYnVmLkJv",
          "b2xWYWx1ZRI9ChdhY2NvdW50X2V4cGlyYXRpb25fZGF0ZRgJIAEoCzIcLmdv",
          "b2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZRIqCgRuYW1lGAogASgLMhwuZ29v",
          "Z2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEjEKC21pZGRsZV9uYW1lGAsgASgL",
          "MhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlEi0KB3N1cm5hbWUYDCAB",
          "KAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSKwoFZW1haWwYDSAB",
          "KAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSNAoOaG9tZV9kaXJl",
          "Y3RvcnkYDiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSMQoL",
          "c2NyaXB0X3BhdGgYDyABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFs",
          "dWUSNgoQdGVsZXBob25lX251bWJlchgQIAEoCzIcLmdvb2dsZS5wcm90b2J1",
          "Zi5TdHJpbmdWYWx1ZRIxCgtlbXBsb3llZV9pZBgRIAEoCzIcLmdvb2dsZS5w",
          "cm90b2J1Zi5TdHJpbmdWYWx1ZSJYCgxVc2VyUmVzcG9uc2USMQoJdXNlcl9p",
          "bmZvGAEgASgLMh4ubGFib3JhdG8uY29tbW9uLnVzZXIuVXNlckluZm8SFQoN",
          "ZXJyb3JfbWVzc2FnZRgCIAEoCSpvCg9Vc2VyQWNjb3VudFR5cGUSIQodVVNF",
          "Ul9BQ0NPVU5UX1RZUEVfVU5TUEVDSUZJRUQQABIbChdVU0VSX0FDQ09VTlRf",
          "VFlQRV9MT0NBTBABEhwKGFVTRVJfQUNDT1VOVF9UWVBFX1NZU1RFTRACYgZw",
          "cm90bzM="));
    // FromGeneratedCode parses the bytes and resolves cross-file references against the dependency
    // descriptors passed in, so Timestamp and wrapper fields can be typed. The type info then
    // binds the enum and four message classes, each with its Parser and property names in field
    // order. The second name array lists oneofs. For UserInfo, 10 of its 21 property names,
    // DisplayName through EmployeeId, appear there; GroupInfo lists all 8 of its properties. This
    // is how generated code records proto3 optional fields that track presence, so those
    // properties can report whether they were set. UserRequest and UserResponse pass null because
    // they have no such fields.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Ralriro.Common.User.UserAccountType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.User.UserInfo), global::Ralriro.Common.User.UserInfo.Parser, new[]{ "Name", "SamAccountName", "Sid", "AccountType", "IsEnabled", "IsLocked", "PasswordExpired", "AccountExpirationDate", "LastLogon", "PasswordLastSet", "DisplayName", "Description", "GivenName", "MiddleName", "Surname", "Email", "TelephoneNumber", "HomeDirectory", "ScriptPath", "EmployeeId", "Groups" }, new[]{ "DisplayName", "Description", "GivenName", "MiddleName", "Surname", "Email", "TelephoneNumber", "HomeDirectory", "ScriptPath", "EmployeeId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.User.GroupInfo), global::Ralriro.Common.User.GroupInfo.Parser, new[]{ "Name", "DisplayName", "DistinguishedName", "SamAccountName", "UserPrincipalName", "Description", "StructuralObjectClass", "Sid" }, new[]{ "Name", "DisplayName", "DistinguishedName", "SamAccountName", "UserPrincipalName", "Description", "StructuralObjectClass", "Sid" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.User.UserRequest), global::Ralriro.Common.User.UserRequest.Parser, new[]{ "SamAccountName", "Password", "DisplayName", "Description", "Enabled", "PasswordNotRequired", "UserCannotChangePassword", "SmartcardLogonRequired", "AccountExpirationDate", "Name", "MiddleName", "Surname", "Email", "HomeDirectory", "ScriptPath", "TelephoneNumber", "EmployeeId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralriro.Common.User.UserResponse), global::Ralriro.Common.User.UserResponse.Parser, new[]{ "UserInfo", "ErrorMessage" }, null, null, null, null)
          }));
  }
  #endregion
}

#endregion Designer generated code
