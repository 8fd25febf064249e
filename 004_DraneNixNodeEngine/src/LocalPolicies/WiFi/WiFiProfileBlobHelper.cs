using System;
using System.Collections.Generic;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

public sealed class EffectiveWiFiPolicy
{
    public bool HasAnyValue { get; set; }

    /// <summary>
    /// Null means the policy does not set this value, as opposed to false, which denies it.
    /// </summary>
    public bool? AllowWiFi { get; set; }
    public bool? AllowUnmanagedWiFi { get; set; }
    public bool? AllowOpenWiFiAutoConnect { get; set; }
    public bool? AllowWiFiHotspotAndTethering { get; set; }
    public bool? AllowUserWiFiChanges { get; set; }

    /// <summary>
    /// Defaults to an empty array, so readers never get null unless a caller assigns it; an empty
    /// list means no managed profiles.
    /// </summary>
    public IReadOnlyList<ManagedWiFiProfileDefinition> ManagedProfiles { get; set; }
        = Array.Empty<ManagedWiFiProfileDefinition>();

    /// <summary>
    /// Defaults to "None" until a source is assigned.
    /// </summary>
    public string Source { get; set; } = "None";
}

public sealed class ManagedWiFiProfileDefinition
{
    public string ProfileName { get; set; } = "";
    public string Ssid { get; set; } = "";
    public string Authentication { get; set; } = "WPA2PSK";
    public string Encryption { get; set; } = "AES";
    public string? Password { get; set; }
    public bool AutoConnect { get; set; } = true;
    public bool Hidden { get; set; } = false;
}
