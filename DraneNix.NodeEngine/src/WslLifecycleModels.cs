/*
 * Declares immutable records for WSL resource limits, privacy switches, distribution list entries
 * and activity log entries.
 */
namespace DraneNix.NodeEngine;

/// <summary>
/// Only Firewall, DnsTunneling and AutoProxy default to true; every other member defaults to null.
/// </summary>
public sealed record WslResourceLimits(
    string? Memory = null,
    int? Processors = null,
    string? Swap = null,
    string? SwapFile = null,
    string? DefaultVhdSize = null,
    string? NetworkingMode = null,
    bool? Firewall = true,
    bool? DnsTunneling = true,
    bool? AutoProxy = true
);
/// <summary>
/// The three Disable flags cannot be null and default to true, while MountFsTab defaults to false.
/// </summary>
public sealed record WslPrivacyOptions(
    bool DisableWindowsInterop = true,
    bool DisableAppendWindowsPath = true,
    bool DisableAutoMountWindowsDrives = true,
    bool? MountFsTab = false,
    bool? GenerateHosts = null,
    bool? GenerateResolvConf = null
);
public sealed record WslDistributionInfo(string Name, string State, int Version, bool IsDefault);
public sealed record WslActivityEvent(
    string LogName,
    string? ProviderName,
    int Id,
    string? LevelDisplayName,
    DateTime? TimeCreated,
    string? MachineName,
    string? Message
);
