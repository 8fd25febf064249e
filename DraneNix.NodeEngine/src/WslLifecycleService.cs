/*
 * Drives wsl.exe on Windows to import, update, list, shut down and terminate distributions, to
 * write the global .wslconfig under the user profile and /etc/wsl.conf inside a distribution, and
 * to check both files against expected settings. Every wsl call builds an argument list that goes
 * through RunWslAsync to RunProcessAsync, which starts the process, captures stdout and stderr,
 * optionally feeds stdin, and returns the exit code with both outputs. BuildGlobalWslConfig and
 * BuildDistroWslConf produce the text that gets written and also the expected text that
 * ConfigContainsExpected compares, key by key, through ParseIni. Each write is followed by a
 * shutdown or terminate, so the new settings are read on the next start. Windows event logs whose
 * names mention WSL are read separately.
 */
using DraneNix.NodeEngine.Models;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneNix.NodeEngine;

[SupportedOSPlatform("windows")]
public sealed class WslLifecycleService
{
    /// <summary>
    /// Resolved once in the constructor and used by every wsl call made by this instance.
    /// </summary>
    private readonly string _wslExePath;

    /// <summary>
    /// A null or whitespace argument falls back to the current user's profile folder. UserProfile
    /// only decides where GlobalWslConfigPath points.
    /// </summary>
    public WslLifecycleService(string? userProfile = null)
    {
        UserProfile = string.IsNullOrWhiteSpace(userProfile)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : userProfile;

        _wslExePath = ResolveWslExePath();
    }

    public string UserProfile { get; }

    /// <summary>
    /// For a profile of C:\Users\a, this gives C:\Users\a\.wslconfig.
    /// </summary>
    public string GlobalWslConfigPath => Path.Combine(UserProfile, ".wslconfig");

    public async Task ImportDistributionAsync(
        string distroName,
        string installLocation,
        string tarFilePath,
        int version = 2,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(distroName);
        ArgumentException.ThrowIfNullOrWhiteSpace(installLocation);
        ArgumentException.ThrowIfNullOrWhiteSpace(tarFilePath);

        // Checking here raises FileNotFoundException with the path, rather than leaving wsl to
        // fail with only a non-zero exit.
        if (!File.Exists(tarFilePath))
        {
            throw new FileNotFoundException("WSL tar image was not found.", tarFilePath);
        }

        // Creates the folder and any missing parents. The call does nothing when the folder
        // already exists.
        Directory.CreateDirectory(installLocation);

        // Each value is a separate ArgumentList entry, so paths with spaces need no quoting.
        // Invariant formatting turns 2 into "2" whatever the current culture.
        ProcessResult result = await RunWslAsync(
            ["--import", distroName, installLocation, tarFilePath, "--version", version.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            ct);

        result.EnsureSuccess($"Failed to import distribution '{distroName}'.");
    }

    public async Task UpdateWslEngineAsync(CancellationToken ct = default)
    {
        ProcessResult result = await RunWslAsync(["--update"], ct);
        result.EnsureSuccess("Failed to update WSL.");
    }

    public async Task<IReadOnlyList<WslDistributionInfo>> ListDistributionsAsync(CancellationToken ct = default)
    {
        ProcessResult result = await RunWslAsync(["-l", "-v"], ct);
        result.EnsureSuccess("Failed to list WSL distributions.");
        // Lines of the wsl table that do not fit the expected name/state/version shape are
        // dropped, so the header row never appears in the result.
        return ParseDistributions(result.StdOut);
    }

    public async Task<string> GetWslStatusAsync(CancellationToken ct = default)
    {
        ProcessResult result = await RunWslAsync(["--status"], ct);
        result.EnsureSuccess("Failed to read WSL status.");
        return result.StdOut.Trim();
    }

    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        ProcessResult result = await RunWslAsync(["--shutdown"], ct);
        result.EnsureSuccess("Failed to shutdown WSL.");
    }

    public async Task TerminateDistributionAsync(string distroName, CancellationToken ct = default)
    {
        ProcessResult result = await RunWslAsync(["--terminate", distroName], ct);
        result.EnsureSuccess($"Failed to terminate distro '{distroName}'.");
    }

    /// <summary>
    /// The whole file is rewritten from limits, so keys set earlier but absent from limits are
    /// removed. The shutdown afterwards stops every running distribution, not just one.
    /// </summary>
    public async Task ApplyGlobalResourceLimitsAsync(WslResourceLimits limits, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(limits);

        string contents = BuildGlobalWslConfig(limits);

        // The directory of GlobalWslConfigPath is UserProfile itself. Creating it keeps the write
        // from failing when a custom profile path does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(GlobalWslConfigPath)!);
        // UTF8Encoding(false) writes no byte order mark, so the file begins directly with
        // "[wsl2]".
        await File.WriteAllTextAsync(GlobalWslConfigPath, contents, new UTF8Encoding(false), ct);

        await ShutdownAsync(ct);
    }

    /// <summary>
    /// Returns null when the file is absent, which ConfigContainsExpected treats as not matching
    /// any non-empty expectation.
    /// </summary>
    public async Task<string?> ReadGlobalWslConfigAsync(CancellationToken ct = default)
    {
        if (!File.Exists(GlobalWslConfigPath))
        {
            return null;
        }

        return await File.ReadAllTextAsync(GlobalWslConfigPath, ct);
    }

    public async Task ApplyDistroPrivacyConfigAsync(
        string distroName,
        WslPrivacyOptions options,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(distroName);
        ArgumentNullException.ThrowIfNull(options);

        string contents = BuildDistroWslConf(options);

        // Runs as root so the write into /etc can go through. After it, only this distribution is
        // terminated.
        await WriteTextFileInDistroAsync(distroName, "/etc/wsl.conf", contents, runAsRoot: true, ct);
        await TerminateDistributionAsync(distroName, ct);
    }

    public async Task<string> ReadDistroWslConfAsync(string distroName, CancellationToken ct = default)
    {
        // "|| true" makes a missing file exit 0 with empty stdout, and stderr is discarded, so a
        // distribution without wsl.conf yields "" rather than a failure.
        ProcessResult result = await RunWslShellAsync(
            distroName,
            "cat /etc/wsl.conf 2>/dev/null || true",
            runAsRoot: false,
            ct);

        result.EnsureSuccess($"Failed to read /etc/wsl.conf in distro '{distroName}'.");
        return result.StdOut;
    }

    public async Task UpdateDistroPackagesAsync(string distroName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(distroName);

        // Probing stops at the first tool found, in apt, dnf, yum, zypper, apk, pacman order. A
        // distribution that has both dnf and yum is treated as Dnf.
        LinuxPackageManager pm = await DetectPackageManagerAsync(distroName, ct);

        // Every command carries its distribution's non-interactive flag or setting, so no prompt
        // waits for an answer. The default arm is reached only for enum values outside these six,
        // which detection never returns.
        string command = pm switch
        {
            LinuxPackageManager.Apt =>
                "export DEBIAN_FRONTEND=noninteractive && apt-get update && apt-get -y upgrade",
            LinuxPackageManager.Dnf =>
                "dnf -y upgrade --refresh",
            LinuxPackageManager.Yum =>
                "yum -y update",
            LinuxPackageManager.Zypper =>
                "zypper --non-interactive refresh && zypper --non-interactive update",
            LinuxPackageManager.Apk =>
                "apk update && apk upgrade",
            LinuxPackageManager.Pacman =>
                "pacman -Syu --noconfirm",
            _ => throw new NotSupportedException("Unsupported Linux package manager.")
        };

        ProcessResult result = await RunWslShellAsync(distroName, command, runAsRoot: true, ct);
        result.EnsureSuccess($"Failed to update packages in distro '{distroName}'.");
    }

    /// <summary>
    /// Failures along the way are collected as issue strings wherever a try block surrounds the
    /// step. If wsl.exe cannot even be started, a minimal report comes back early.
    /// </summary>
    public async Task<WslComplianceReport> BuildComplianceReportAsync(
        string? distroName,
        WslResourceLimits? expectedLimits = null,
        WslPrivacyOptions? expectedPrivacy = null,
        CancellationToken ct = default)
    {
        List<string> issues = [];

        ProcessResult statusResult;
        try
        {
            // Only process start-up failures land in the catch. A non-zero exit is kept and
            // reported through IsWslAvailable below.
            statusResult = await RunWslAsync(["--status"], ct);
        }
        catch (Exception ex)
        {
            // A match flag is true when no expectation was supplied, since there was nothing to
            // compare.
            return new WslComplianceReport(
                IsWslAvailable: false,
                Status: ex.Message,
                Distributions: [],
                GlobalConfigRaw: null,
                DistroConfigRaw: null,
                GlobalConfigMatchesExpected: expectedLimits is null,
                DistroConfigMatchesExpected: expectedPrivacy is null,
                MdeHealthcheck: null,
                Issues: ["wsl.exe is not available or failed to start."]);
        }

        IReadOnlyList<WslDistributionInfo> distros = await ListDistributionsAsync(ct);

        string? globalConfig = await ReadGlobalWslConfigAsync(ct);
        string? distroConfig = null;

        // The distribution's wsl.conf is read only when a name is given. A read failure becomes an
        // issue, and distroConfig stays null.
        if (!string.IsNullOrWhiteSpace(distroName))
        {
            try
            {
                distroConfig = await ReadDistroWslConfAsync(distroName, ct);
            }
            catch (Exception ex)
            {
                issues.Add($"Failed to read /etc/wsl.conf from '{distroName}': {ex.Message}");
            }
        }

        // Both flags start true, so a check that is skipped because nothing was expected counts as
        // matching.
        bool globalMatches = true;
        bool distroMatches = true;

        if (expectedLimits is not null)
        {
            // The expected text comes from the same builder used for writing. For limits with only
            // Memory "8GB", the expected text is "[wsl2]" plus "memory=8GB". Any actual file whose
            // [wsl2] section has memory=8GB passes, whatever else it holds.
            string expectedText = BuildGlobalWslConfig(expectedLimits);
            globalMatches = ConfigContainsExpected(globalConfig, expectedText);

            if (!globalMatches)
            {
                issues.Add("Global .wslconfig does not match expected resource/network settings.");
            }
        }

        // Privacy is compared only when a distribution was named. Without a name, distroMatches
        // stays true even when expectedPrivacy is given.
        if (expectedPrivacy is not null && !string.IsNullOrWhiteSpace(distroName))
        {
            string expectedText = BuildDistroWslConf(expectedPrivacy);
            distroMatches = ConfigContainsExpected(distroConfig, expectedText);

            if (!distroMatches)
            {
                issues.Add($"/etc/wsl.conf in '{distroName}' does not match expected privacy settings.");
            }
        }

        // Stays null both when the healthcheck tool is not installed and when running it threw.
        // Only the second case adds an issue.
        ProcessResult? mdeHealthcheck = null;
        try
        {
            mdeHealthcheck = await RunMdeHealthcheckAsync(ct);
        }
        catch (Exception ex)
        {
            issues.Add($"MDE plug-in healthcheck failed: {ex.Message}");
        }

        // Availability is taken from the exit code of the earlier --status call.
        return new WslComplianceReport(
            IsWslAvailable: statusResult.ExitCode == 0,
            Status: statusResult.StdOut.Trim(),
            Distributions: distros,
            GlobalConfigRaw: globalConfig,
            DistroConfigRaw: distroConfig,
            GlobalConfigMatchesExpected: globalMatches,
            DistroConfigMatchesExpected: distroMatches,
            MdeHealthcheck: mdeHealthcheck,
            Issues: issues);
    }

    /// <summary>
    /// Keeps every log name containing Lxss, Linux or WSL in any letter case, sorted
    /// case-insensitively. Any failure while listing logs returns an empty list instead of
    /// throwing.
    /// </summary>
    public IReadOnlyList<string> DiscoverRelevantEventLogs()
    {
        try
        {
            return EventLogSession.GlobalSession
                .GetLogNames()
                .Where(name =>
                    name.Contains("Lxss", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Linux", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("WSL", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Reads up to maxEvents of the newest events from each matching log, merges them, and keeps
    /// the newest maxEvents overall. With three logs and maxEvents 200, up to 600 records are read
    /// and 200 are returned.
    /// </summary>
    public IReadOnlyList<WslActivityEvent> ReadRecentActivity(int maxEvents = 200)
    {
        List<WslActivityEvent> items = [];

        foreach (string logName in DiscoverRelevantEventLogs())
        {
            try
            {
                // ReverseDirection makes the reader start at the newest record, so the loop below
                // reads the most recent events first.
                EventLogQuery query = new(logName, PathType.LogName)
                {
                    ReverseDirection = true
                };

                using EventLogReader reader = new(query);

                // A maxEvents of zero or less reads nothing, and the method returns an empty list.
                for (int i = 0; i < maxEvents; i++)
                {
                    using EventRecord? record = reader.ReadEvent();
                    // A null record means this log has no more events.
                    if (record is null)
                    {
                        break;
                    }

                    string? message;
                    try
                    {
                        // A failure to format the description keeps the event with a null message,
                        // instead of losing the whole log.
                        message = record.FormatDescription();
                    }
                    catch
                    {
                        message = null;
                    }

                    items.Add(new WslActivityEvent(
                        logName,
                        record.ProviderName,
                        record.Id,
                        record.LevelDisplayName,
                        record.TimeCreated,
                        record.MachineName,
                        message));
                }
            }
            catch
            {
                // skip inaccessible logs
            }
        }

        // Events with no timestamp sort as DateTime.MinValue, so they end up last and are the
        // first to be cut by Take.
        return items
            .OrderByDescending(x => x.TimeCreated ?? DateTime.MinValue)
            .Take(maxEvents)
            .ToArray();
    }

    /// <summary>
    /// The tool is looked up under the process's ProgramFiles folder, which for a 32-bit process is
    /// Program Files (x86). When it is not there, the method returns null. It runs with no
    /// arguments and no stdin.
    /// </summary>
    public async Task<ProcessResult?> RunMdeHealthcheckAsync(CancellationToken ct = default)
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Microsoft Defender for Endpoint plug-in for WSL",
            "tools",
            "healthcheck.exe");

        if (!File.Exists(path))
        {
            return null;
        }

        return await RunProcessAsync(path, [], null, ct);
    }

    private async Task<LinuxPackageManager> DetectPackageManagerAsync(string distroName, CancellationToken ct)
    {
        // "command -v" exits 0 only when the tool is found on the shell's PATH. Redirecting both
        // output streams leaves only the exit code to decide.
        var candidates = new[]
        {
            (LinuxPackageManager.Apt, "command -v apt-get >/dev/null 2>&1"),
            (LinuxPackageManager.Dnf, "command -v dnf >/dev/null 2>&1"),
            (LinuxPackageManager.Yum, "command -v yum >/dev/null 2>&1"),
            (LinuxPackageManager.Zypper, "command -v zypper >/dev/null 2>&1"),
            (LinuxPackageManager.Apk, "command -v apk >/dev/null 2>&1"),
            (LinuxPackageManager.Pacman, "command -v pacman >/dev/null 2>&1")
        };

        foreach (var candidate in candidates)
        {
            // Each candidate costs one wsl call, run without root. A non-zero exit just moves on
            // to the next candidate.
            ProcessResult result = await RunWslShellAsync(distroName, candidate.Item2, runAsRoot: false, ct);
            if (result.ExitCode == 0)
            {
                return candidate.Item1;
            }
        }

        throw new NotSupportedException($"Could not detect a supported package manager in distro '{distroName}'.");
    }

    /// <summary>
    /// The content is piped through stdin to cat, so it never appears on the command line and needs
    /// no escaping. Any existing file at linuxPath is truncated and replaced.
    /// </summary>
    private async Task WriteTextFileInDistroAsync(
        string distroName,
        string linuxPath,
        string content,
        bool runAsRoot,
        CancellationToken ct)
    {
        List<string> args = ["-d", distroName];
        if (runAsRoot)
        {
            args.Add("-u");
            args.Add("root");
        }

        args.Add("--");
        args.Add("sh");
        args.Add("-c");
        // The single quotes keep a path containing spaces as one word for sh.
        args.Add($"cat > '{linuxPath}'");

        ProcessResult result = await RunWslAsync(args, ct, stdIn: content);
        result.EnsureSuccess($"Failed to write '{linuxPath}' inside distro '{distroName}'.");
    }

    private async Task<ProcessResult> RunWslShellAsync(
        string distroName,
        string shellCommand,
        bool runAsRoot,
        CancellationToken ct)
    {
        // -d picks the distribution, -u root switches the Linux user, and "--" ends wsl's own
        // options so the rest goes to the Linux side unchanged. The -lc flags run sh as a login
        // shell, so profile settings such as PATH apply to the command.
        List<string> args = ["-d", distroName];

        if (runAsRoot)
        {
            args.Add("-u");
            args.Add("root");
        }

        args.Add("--");
        args.Add("sh");
        args.Add("-lc");
        args.Add(shellCommand);

        return await RunWslAsync(args, ct);
    }

    private Task<ProcessResult> RunWslAsync(
        IEnumerable<string> arguments,
        CancellationToken ct,
        string? stdIn = null)
    {
        return RunProcessAsync(_wslExePath, arguments, stdIn, ct);
    }

    private static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IEnumerable<string> arguments,
        string? stdIn,
        CancellationToken ct)
    {
        using Process process = new();

        // UseShellExecute must be false for stream redirection and for the Environment entry to
        // take effect. Stdin is redirected only when there is something to write.
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdIn is not null,
            UseShellExecute = false,
            CreateNoWindow = true,
            // wsl.exe writes its own output as UTF-16 unless WSL_UTF8 is set; with it, that output
            // reads as UTF-8 like the output of the commands it runs in a distribution.
            Environment = { ["WSL_UTF8"] = "1" },
        };

        // ArgumentList quotes each element on its own, so callers pass raw values.
        foreach (string arg in arguments)
        {
            process.StartInfo.ArgumentList.Add(arg);
        }

        process.Start();

        // Both reads start before stdin is written and before waiting for exit. This way a child
        // that fills one output pipe cannot stall while the other is being drained.
        Task<string> stdOutTask = process.StandardOutput.ReadToEndAsync();
        Task<string> stdErrTask = process.StandardError.ReadToEndAsync();

        if (stdIn is not null)
        {
            // Closing stdin sends end-of-file, which lets a reader such as cat finish and exit.
            await process.StandardInput.WriteAsync(stdIn.AsMemory(), ct);
            await process.StandardInput.FlushAsync();
            process.StandardInput.Close();
        }

        try
        {
            // On cancellation or any other failure while waiting, the process tree is killed and
            // the original exception is rethrown. Errors from the kill itself, such as the process
            // exiting just before it, are swallowed so they do not hide that exception.
            await process.WaitForExitAsync(ct);
        }
        catch
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            throw;
        }

        // Awaiting after exit yields the complete output, since both streams end once the process
        // closes them.
        string stdOut = await stdOutTask;
        string stdErr = await stdErrTask;

        return new ProcessResult(process.ExitCode, stdOut, stdErr);
    }

    /// <summary>
    /// For the line "* Ubuntu    Running    2", isDefault is true and the star is stripped, giving
    /// name Ubuntu, state Running and version 2. The lazy name group stops at the first run of two
    /// or more spaces, so names with single spaces stay whole. The header fails because its last
    /// column is not digits.
    /// </summary>
    private static IReadOnlyList<WslDistributionInfo> ParseDistributions(string text)
    {
        List<WslDistributionInfo> items = [];

        // Blank entries are dropped, and the check below still skips lines that hold only spaces.
        foreach (string rawLine in text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            string line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            bool isDefault = line.TrimStart().StartsWith("*", StringComparison.Ordinal);

            string normalized = isDefault
                ? line.TrimStart().TrimStart('*').TrimStart()
                : line.TrimStart();

            Match match = Regex.Match(
                normalized,
                @"^(?<name>.+?)\s{2,}(?<state>\S+)\s+(?<version>\d+)$");

            if (!match.Success)
            {
                continue;
            }

            // TryParse skips rows whose digit string overflows an int, instead of throwing.
            if (int.TryParse(match.Groups["version"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int version))
            {
                items.Add(new WslDistributionInfo(
                    Name: match.Groups["name"].Value.Trim(),
                    State: match.Groups["state"].Value.Trim(),
                    Version: version,
                    IsDefault: isDefault));
            }
        }

        return items;
    }

    /// <summary>
    /// Only the [wsl2] section is written, and each key appears only when its value is set.
    /// Processors must be above zero. Booleans are lowercased, so True becomes "true". With nothing
    /// set, the result is just the "[wsl2]" line.
    /// </summary>
    private static string BuildGlobalWslConfig(WslResourceLimits limits)
    {
        StringBuilder sb = new();

        sb.AppendLine("[wsl2]");

        if (!string.IsNullOrWhiteSpace(limits.Memory))
        {
            sb.AppendLine($"memory={limits.Memory}");
        }

        if (limits.Processors is > 0)
        {
            sb.AppendLine($"processors={limits.Processors.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        if (!string.IsNullOrWhiteSpace(limits.Swap))
        {
            sb.AppendLine($"swap={limits.Swap}");
        }

        if (!string.IsNullOrWhiteSpace(limits.SwapFile))
        {
            // Backslashes are doubled, so C:\temp\swap.vhdx is written as C:\\temp\\swap.vhdx.
            // NormalizeConfigValue undoes this when comparing.
            sb.AppendLine($"swapFile={EscapeWindowsPath(limits.SwapFile)}");
        }

        if (!string.IsNullOrWhiteSpace(limits.DefaultVhdSize))
        {
            sb.AppendLine($"defaultVhdSize={limits.DefaultVhdSize}");
        }

        if (!string.IsNullOrWhiteSpace(limits.NetworkingMode))
        {
            sb.AppendLine($"networkingMode={limits.NetworkingMode}");
        }

        if (limits.Firewall is not null)
        {
            sb.AppendLine($"firewall={limits.Firewall.Value.ToString().ToLowerInvariant()}");
        }

        if (limits.DnsTunneling is not null)
        {
            sb.AppendLine($"dnsTunneling={limits.DnsTunneling.Value.ToString().ToLowerInvariant()}");
        }

        if (limits.AutoProxy is not null)
        {
            sb.AppendLine($"autoProxy={limits.AutoProxy.Value.ToString().ToLowerInvariant()}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// [automount] and [interop] are always written, with the Disable flags inverted, so
    /// DisableWindowsInterop true gives enabled=false. [network] appears only when at least one of
    /// its two values is set.
    /// </summary>
    private static string BuildDistroWslConf(WslPrivacyOptions options)
    {
        StringBuilder sb = new();

        sb.AppendLine("[automount]");
        sb.AppendLine($"enabled={(!options.DisableAutoMountWindowsDrives).ToString().ToLowerInvariant()}");

        if (options.MountFsTab is not null)
        {
            sb.AppendLine($"mountFsTab={options.MountFsTab.Value.ToString().ToLowerInvariant()}");
        }

        sb.AppendLine();
        sb.AppendLine("[interop]");
        sb.AppendLine($"enabled={(!options.DisableWindowsInterop).ToString().ToLowerInvariant()}");
        sb.AppendLine($"appendWindowsPath={(!options.DisableAppendWindowsPath).ToString().ToLowerInvariant()}");

        if (options.GenerateHosts is not null || options.GenerateResolvConf is not null)
        {
            sb.AppendLine();
            sb.AppendLine("[network]");

            if (options.GenerateHosts is not null)
            {
                sb.AppendLine($"generateHosts={options.GenerateHosts.Value.ToString().ToLowerInvariant()}");
            }

            if (options.GenerateResolvConf is not null)
            {
                sb.AppendLine($"generateResolvConf={options.GenerateResolvConf.Value.ToString().ToLowerInvariant()}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Works as a subset check: every expected section and key must exist in the actual text with
    /// an equal value, ignoring case after normalization. Extra actual sections and keys are
    /// ignored. Blank expected text matches anything, and blank or null actual text matches
    /// nothing.
    /// </summary>
    private static bool ConfigContainsExpected(string? actualText, string expectedText)
    {
        if (string.IsNullOrWhiteSpace(expectedText))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(actualText))
        {
            return false;
        }

        var actual = ParseIni(actualText);
        var expected = ParseIni(expectedText);

        foreach (var section in expected)
        {
            if (!actual.TryGetValue(section.Key, out var actualSection))
            {
                return false;
            }

            foreach (var kv in section.Value)
            {
                if (!actualSection.TryGetValue(kv.Key, out var actualValue))
                {
                    return false;
                }

                if (!string.Equals(NormalizeConfigValue(actualValue), NormalizeConfigValue(kv.Value), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Keys that come before any header go into a section named by the empty string. A repeated key
    /// keeps its last value, and repeated headers merge into one section. Lines starting with # or
    /// ;, and lines with no '=' or a leading '=', are skipped.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        Dictionary<string, Dictionary<string, string>> result = new(StringComparer.OrdinalIgnoreCase);
        string currentSection = string.Empty;

        foreach (string rawLine in text.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            string line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith("#", StringComparison.Ordinal) ||
                line.StartsWith(";", StringComparison.Ordinal))
            {
                continue;
            }

            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                // "[ wsl2 ]" becomes "wsl2". Section lookups ignore case.
                currentSection = line[1..^1].Trim();
                if (!result.ContainsKey(currentSection))
                {
                    result[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                continue;
            }

            int eq = line.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            string key = line[..eq].Trim();
            // Splitting at the first '=' turns "a=b=c" into key "a" with value "b=c".
            string value = line[(eq + 1)..].Trim();

            if (!result.TryGetValue(currentSection, out var section))
            {
                section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                result[currentSection] = section;
            }

            section[key] = value;
        }

        return result;
    }

    private static string NormalizeConfigValue(string value)
    {
        // Collapses each doubled backslash into one, so C:\\temp read back from a file and
        // C:\\temp built from C:\temp both compare as C:\temp.
        return value.Trim().Replace("\\\\", "\\", StringComparison.Ordinal);
    }

    private static string EscapeWindowsPath(string path)
    {
        return path.Replace("\\", "\\\\", StringComparison.Ordinal);
    }

    private static string ResolveWslExePath()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // Important for 32-bit processes on 64-bit Windows.
        string sysnative = Path.Combine(windows, "sysnative", "wsl.exe");
        // Used when sysnative is absent, which is the case for a 64-bit process.
        string system32 = Path.Combine(windows, "System32", "wsl.exe");

        if (File.Exists(sysnative))
        {
            return sysnative;
        }

        if (File.Exists(system32))
        {
            return system32;
        }

        // The bare name is left for Process.Start to look up through the usual search path.
        return "wsl.exe";
    }
}
