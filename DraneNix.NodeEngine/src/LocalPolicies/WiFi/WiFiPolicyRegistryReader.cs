/*
 * Builds the effective Wi-Fi policy from two registry scopes: the machine policy key under HKLM
 * and, when a SID is given, the same relative key in that user's hive under HKU. Each scope is
 * read into a WiFiPolicySnapshot whose settings stay null when a value is absent or unreadable.
 * The merge keeps each machine value and falls back to the user's value only where the machine
 * leaves it unset. The merged JSON payload is then parsed into profile definitions, and a Source
 * string records which scopes contributed.
 */
using DraneNix.NodeEngine.LocalPolicies.Abstractions;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

[SupportedOSPlatform("windows")]
public sealed class WiFiPolicyRegistryReader : IWiFiPolicyReader
{
    public EffectiveWiFiPolicy ReadEffectivePolicy(SecurityIdentifier? sid)
    {
        var machine = ReadMachinePolicy();
        // Without a SID the user snapshot is empty, so every merged setting is the machine value
        // or null.
        var user = sid is null
            ? new WiFiPolicySnapshot { Source = "NoUserScope" }
            : ReadUserPolicy(sid);

        var effective = new WiFiPolicySnapshot
        {
            AllowWiFi = machine.AllowWiFi ?? user.AllowWiFi,
            // A blank payload counts as not configured, as in HasAnyValue, so the user's one is used.
            ManagedWiFiProfilesPayload = string.IsNullOrWhiteSpace(machine.ManagedWiFiProfilesPayload) ? user.ManagedWiFiProfilesPayload : machine.ManagedWiFiProfilesPayload,
            AllowUnmanagedWiFi = machine.AllowUnmanagedWiFi ?? user.AllowUnmanagedWiFi,
            AllowOpenWiFiAutoConnect = machine.AllowOpenWiFiAutoConnect ?? user.AllowOpenWiFiAutoConnect,
            AllowWiFiHotspotAndTethering = machine.AllowWiFiHotspotAndTethering ?? user.AllowWiFiHotspotAndTethering,
            AllowUserWiFiChanges = machine.AllowUserWiFiChanges ?? user.AllowUserWiFiChanges,
            Source = BuildSource(machine, user)
        };

        // HasAnyValue is taken from the merged snapshot before parsing, so a payload that fails to
        // parse still counts as configured while ManagedProfiles comes back empty.
        return new EffectiveWiFiPolicy
        {
            HasAnyValue = effective.HasAnyValue,
            AllowWiFi = effective.AllowWiFi,
            ManagedProfiles = ParseProfiles(effective.ManagedWiFiProfilesPayload),
            AllowUnmanagedWiFi = effective.AllowUnmanagedWiFi,
            AllowOpenWiFiAutoConnect = effective.AllowOpenWiFiAutoConnect,
            AllowWiFiHotspotAndTethering = effective.AllowWiFiHotspotAndTethering,
            AllowUserWiFiChanges = effective.AllowUserWiFiChanges,
            Source = effective.Source
        };
    }

    private static WiFiPolicySnapshot ReadMachinePolicy()
    {
        // OpenSubKey returns null for a missing key; ReadSnapshot turns that into an empty
        // snapshot labelled with the path.
        using var subKey = Registry.LocalMachine.OpenSubKey(WiFiPolicySnapshot.PolicyRelativePath, writable: false);
        return ReadSnapshot(subKey, $@"HKLM\{WiFiPolicySnapshot.PolicyRelativePath}");
    }

    private static WiFiPolicySnapshot ReadUserPolicy(SecurityIdentifier sid)
    {
        try
        {
            using var hiveRoot = Registry.Users.OpenSubKey(sid.Value, writable: false);
            // A hive that is not present under HKU is reported separately from a loaded hive that
            // lacks the policy key.
            if (hiveRoot is null)
            {
                return new WiFiPolicySnapshot
                {
                    Source = $@"HKU\{sid.Value}:HiveNotLoaded"
                };
            }

            using var subKey = Registry.Users.OpenSubKey(
                $@"{sid.Value}\{WiFiPolicySnapshot.PolicyRelativePath}",
                writable: false);

            return ReadSnapshot(
                subKey,
                $@"HKU\{sid.Value}\{WiFiPolicySnapshot.PolicyRelativePath}");
        }
        catch
        {
            // Any exception while reading the user scope yields an empty snapshot labelled
            // Unavailable, so machine values still apply.
            return new WiFiPolicySnapshot
            {
                Source = $@"HKU\{sid.Value}:Unavailable"
            };
        }
    }

    private static WiFiPolicySnapshot ReadSnapshot(RegistryKey? key, string source)
    {
        if (key is null)
        {
            return new WiFiPolicySnapshot
            {
                Source = source
            };
        }

        return new WiFiPolicySnapshot
        {
            AllowWiFi = ReadNullableBool(key, WiFiPolicySnapshot.AllowWiFiValueName),
            ManagedWiFiProfilesPayload = ReadMultiTextOrString(key, WiFiPolicySnapshot.ManagedWiFiProfilesPayloadValueName),
            AllowUnmanagedWiFi = ReadNullableBool(key, WiFiPolicySnapshot.AllowUnmanagedWiFiValueName),
            AllowOpenWiFiAutoConnect = ReadNullableBool(key, WiFiPolicySnapshot.AllowOpenWiFiAutoConnectValueName),
            AllowWiFiHotspotAndTethering = ReadNullableBool(key, WiFiPolicySnapshot.AllowWiFiHotspotAndTetheringValueName),
            AllowUserWiFiChanges = ReadNullableBool(key, WiFiPolicySnapshot.AllowUserWiFiChangesValueName),
            Source = source
        };
    }

    private static bool? ReadNullableBool(RegistryKey key, string valueName)
    {
        var value = ReadNullableInt32(key, valueName);
        // Any nonzero number counts as true: 2 gives true, 0 gives false, and an absent or
        // unreadable value gives null, meaning not configured.
        return value.HasValue ? value.Value != 0 : null;
    }

    private static int? ReadNullableInt32(RegistryKey key, string valueName)
    {
        var raw = key.GetValue(
            valueName,
            defaultValue: null,
            options: RegistryValueOptions.DoNotExpandEnvironmentNames);

        // A REG_DWORD arrives as int and a REG_QWORD as long; a QWORD outside the int range and a
        // string that does not parse become null. For example, the string "1" gives 1 and "yes"
        // gives null.
        return raw switch
        {
            int i => i,
            uint ui => ui <= int.MaxValue ? (int)ui : null,
            long l => l <= int.MaxValue && l >= int.MinValue ? (int)l : null,
            string s when int.TryParse(s, out var parsed) => parsed,
            _ => null
        };
    }

    private static string? ReadMultiTextOrString(RegistryKey key, string valueName)
    {
        var raw = key.GetValue(
            valueName,
            defaultValue: null,
            options: RegistryValueOptions.DoNotExpandEnvironmentNames);

        return raw switch
        {
            string s => s,
            string[] lines => string.Join(Environment.NewLine, lines),
            _ => null
        };
    }

    private static IReadOnlyList<ManagedWiFiProfileDefinition> ParseProfiles(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Array.Empty<ManagedWiFiProfileDefinition>();
        }

        try
        {
            // Property names match in any casing; a literal JSON null becomes an empty list
            // through ??, and invalid JSON is caught below and also becomes an empty list.
            return JsonSerializer.Deserialize<List<ManagedWiFiProfileDefinition>>(
                payload,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? [];
        }
        catch
        {
            return Array.Empty<ManagedWiFiProfileDefinition>();
        }
    }

    private static string BuildSource(WiFiPolicySnapshot machine, WiFiPolicySnapshot user)
    {
        // A scope contributes to the label only through its own HasAnyValue, so the user's source
        // is listed even when machine values override every user setting. An unloaded or empty
        // user scope leaves only the machine source.
        if (machine.HasAnyValue && user.HasAnyValue)
        {
            return $"Machine({machine.Source}) > User({user.Source})";
        }

        if (machine.HasAnyValue)
        {
            return machine.Source;
        }

        if (user.HasAnyValue)
        {
            return user.Source;
        }

        return "NotConfigured";
    }
}
