namespace DraneNix.NodeEngine.Models;

/// <summary>
/// WSL state on a node compared with the expected configuration, with the issues found.
/// </summary>
public sealed record WslComplianceReport(
    bool IsWslAvailable,
    string Status,
    IReadOnlyList<WslDistributionInfo> Distributions,
    string? GlobalConfigRaw,
    string? DistroConfigRaw,
    bool GlobalConfigMatchesExpected,
    bool DistroConfigMatchesExpected,
    ProcessResult? MdeHealthcheck,
    IReadOnlyList<string> Issues);
