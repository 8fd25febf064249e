/*
 * Holds one scope's raw Wi-Fi policy values as read from the registry, along with the key path and
 * value names the reader uses. Every setting is nullable, so null means not configured.
 * HasAnyValue is true when at least one setting is set, and a blank payload string counts as
 * unset.
 */
namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

public sealed class WiFiPolicySnapshot
{
    public const string PolicyRelativePath = @"Software\Policies\DraneNix\WiFi";

    public const string AllowWiFiValueName = "AllowWiFi";
    public const string ManagedWiFiProfilesPayloadValueName = "ManagedWiFiProfilesPayload";
    public const string AllowUnmanagedWiFiValueName = "AllowUnmanagedWiFi";
    public const string AllowOpenWiFiAutoConnectValueName = "AllowOpenWiFiAutoConnect";
    public const string AllowWiFiHotspotAndTetheringValueName = "AllowWiFiHotspotAndTethering";
    public const string AllowUserWiFiChangesValueName = "AllowUserWiFiChanges";

    public bool? AllowWiFi { get; set; }

    public string? ManagedWiFiProfilesPayload { get; set; }

    public bool? AllowUnmanagedWiFi { get; set; }

    public bool? AllowOpenWiFiAutoConnect { get; set; }

    public bool? AllowWiFiHotspotAndTethering { get; set; }

    public bool? AllowUserWiFiChanges { get; set; }

    /// <summary>
    /// The reader sets Source on every snapshot it builds; this default is used only when no source
    /// is assigned.
    /// </summary>
    public string Source { get; set; } = "None";

    public bool HasAnyValue =>
        AllowWiFi.HasValue
        || !string.IsNullOrWhiteSpace(ManagedWiFiProfilesPayload)
        || AllowUnmanagedWiFi.HasValue
        || AllowOpenWiFiAutoConnect.HasValue
        || AllowWiFiHotspotAndTethering.HasValue
        || AllowUserWiFiChanges.HasValue;
}
