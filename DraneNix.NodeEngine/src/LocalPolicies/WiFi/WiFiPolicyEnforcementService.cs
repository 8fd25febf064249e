/*
 * Applies the effective Wi-Fi policy for the machine or for one user. Each method asks the reader
 * for the merged policy, logs whether anything is configured and where it came from, then hands
 * the policy to the applicator. The reader runs synchronously; only the apply step is awaited and
 * receives the cancellation token.
 */
using DraneNix.NodeEngine.LocalPolicies.Abstractions;
using Microsoft.Extensions.Logging;
using System.Security.Principal;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

public sealed class WiFiPolicyEnforcementService : IWiFiPolicyEnforcementService
{
    private readonly IWiFiPolicyReader _reader;
    private readonly IWiFiPolicyApplicator _applicator;
    private readonly ILogger<WiFiPolicyEnforcementService> _logger;

    public WiFiPolicyEnforcementService(
        IWiFiPolicyReader reader,
        IWiFiPolicyApplicator applicator,
        ILogger<WiFiPolicyEnforcementService> logger)
    {
        _reader = reader;
        _applicator = applicator;
        _logger = logger;
    }

    public async Task ApplyForMachineAsync(CancellationToken cancellationToken)
    {
        // A null SID means no user scope, so only machine values go into the policy.
        var policy = _reader.ReadEffectivePolicy(null);

        _logger.LogInformation(
            "Applying machine Wi-Fi policy. HasAnyValue={HasAnyValue}, Source={Source}",
            policy.HasAnyValue,
            policy.Source);

        await _applicator.ApplyAsync(policy, cancellationToken);
    }

    public async Task ApplyForUserAsync(SecurityIdentifier sid, CancellationToken cancellationToken)
    {
        // Machine values still take precedence over this user's values in the merged result.
        var policy = _reader.ReadEffectivePolicy(sid);

        _logger.LogInformation(
            "Applying user Wi-Fi policy. Sid={Sid}, HasAnyValue={HasAnyValue}, Source={Source}",
            sid.Value,
            policy.HasAnyValue,
            policy.Source);

        await _applicator.ApplyAsync(policy, cancellationToken);
    }
}
