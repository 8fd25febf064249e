using DraneNix.NodeEngine.LocalPolicies.Abstractions;
using Microsoft.Extensions.Logging;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

/// <summary>
/// Applies a Wi-Fi policy on every wireless interface through Native Wifi: managed profiles are
/// written for all users, unmanaged ones are deleted when the policy forbids them, and every profile
/// is deleted when Wi-Fi is not allowed.
/// </summary>
public sealed class NativeWifiPolicyApplicator : IWiFiPolicyApplicator
{
    private readonly ILogger<NativeWifiPolicyApplicator> _logger;

    public NativeWifiPolicyApplicator(ILogger<NativeWifiPolicyApplicator> logger)
    {
        _logger = logger;
    }

    public Task ApplyAsync(EffectiveWiFiPolicy policy, CancellationToken cancellationToken)
    {
        var managed = policy.AllowWiFi == false ? [] : policy.ManagedProfiles;
        var managedNames = managed.Select(p => p.ProfileName).ToHashSet(StringComparer.Ordinal);

        using var client = new NativeWifiClient();

        foreach (var interfaceGuid in client.GetInterfaceGuids())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (policy.AllowWiFi == false || policy.AllowUnmanagedWiFi == false)
            {
                foreach (var name in client.GetProfileNames(interfaceGuid).Where(n => !managedNames.Contains(n)))
                {
                    _logger.LogInformation("Deleting Wi-Fi profile {Profile} on {Interface}", name, interfaceGuid);
                    client.DeleteProfile(interfaceGuid, name);
                }
            }

            foreach (var profile in managed)
            {
                _logger.LogInformation("Writing managed Wi-Fi profile {Profile} on {Interface}", profile.ProfileName, interfaceGuid);
                client.SetProfile(interfaceGuid, WiFiProfileBlobHelper.BuildProfileXml(profile), allUsers: true);
            }
        }

        // No Native Wifi profile call can enforce these settings, so they are only reported.
        if (policy.AllowOpenWiFiAutoConnect.HasValue || policy.AllowWiFiHotspotAndTethering.HasValue || policy.AllowUserWiFiChanges.HasValue)
        {
            _logger.LogWarning(
                "Not applied through Native Wifi: AllowOpenWiFiAutoConnect={OpenAutoConnect}, AllowWiFiHotspotAndTethering={Hotspot}, AllowUserWiFiChanges={UserChanges}",
                policy.AllowOpenWiFiAutoConnect,
                policy.AllowWiFiHotspotAndTethering,
                policy.AllowUserWiFiChanges);
        }

        return Task.CompletedTask;
    }
}
