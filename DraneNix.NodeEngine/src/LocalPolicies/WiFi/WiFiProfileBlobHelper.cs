/*
 * Holds a Wi-Fi policy's nullable switches and managed profiles, and turns one profile definition
 * into WLAN profile XML. EffectiveWiFiPolicy keeps each switch as bool?, so an unset value stays
 * null and differs from an explicit false. BuildProfileXml reads only the given profile and keeps
 * no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

public sealed class EffectiveWiFiPolicy
{
    public bool HasAnyValue { get; set; }

    public bool? AllowWiFi { get; set; }
    public bool? AllowUnmanagedWiFi { get; set; }
    public bool? AllowOpenWiFiAutoConnect { get; set; }
    public bool? AllowWiFiHotspotAndTethering { get; set; }
    public bool? AllowUserWiFiChanges { get; set; }

    /// <summary>
    /// Starts as an empty array, so readers can enumerate it without a null check unless null is
    /// assigned.
    /// </summary>
    public IReadOnlyList<ManagedWiFiProfileDefinition> ManagedProfiles { get; set; }
        = Array.Empty<ManagedWiFiProfileDefinition>();

    public string Source { get; set; } = "None";
}

public sealed class ManagedWiFiProfileDefinition
{
    public string ProfileName { get; set; } = "";
    public string Ssid { get; set; } = "";
    /// <summary>
    /// These defaults are written unchanged into the authentication and encryption elements.
    /// </summary>
    public string Authentication { get; set; } = "WPA2PSK";
    public string Encryption { get; set; } = "AES";
    public string? Password { get; set; }
    public bool AutoConnect { get; set; } = true;
    public bool Hidden { get; set; } = false;
}

/// <summary>
/// Turns a managed profile definition into the WLAN profile XML that WlanSetProfile takes.
/// </summary>
public static class WiFiProfileBlobHelper
{
    private static readonly XNamespace ProfileNamespace = "http://www.microsoft.com/networking/WLAN/profile/v1";

    /// <summary>
    /// The shared key is written only when a password is set; AutoConnect picks the connection
    /// mode and Hidden marks a network that does not broadcast its SSID.
    /// </summary>
    public static string BuildProfileXml(ManagedWiFiProfileDefinition profile)
    {
        // Every element gets the WLAN profile namespace. XElement skips null content, so when the
        // password is empty the null below leaves no sharedKey element at all.
        XElement Element(string name, params object?[] content) => new(ProfileNamespace + name, content);

        var security = Element("security",
            Element("authEncryption",
                Element("authentication", profile.Authentication),
                Element("encryption", profile.Encryption),
                Element("useOneX", "false")),
            string.IsNullOrEmpty(profile.Password)
                ? null
                : Element("sharedKey",
                    Element("keyType", "passPhrase"),
                    Element("protected", "false"),
                    Element("keyMaterial", profile.Password)));

        // ToString returns indented XML without a declaration. With the defaults and Ssid "Home",
        // the result has SSID Home, connectionType ESS, connectionMode auto, and WPA2PSK with AES.
        return Element("WLANProfile",
            Element("name", profile.ProfileName),
            Element("SSIDConfig",
                Element("SSID", Element("name", profile.Ssid)),
                Element("nonBroadcast", profile.Hidden ? "true" : "false")),
            Element("connectionType", "ESS"),
            Element("connectionMode", profile.AutoConnect ? "auto" : "manual"),
            Element("MSM", security)).ToString();
    }
}
