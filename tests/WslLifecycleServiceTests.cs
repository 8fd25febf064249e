/*
 * Tests WslLifecycleService against distributions that the WslDistributions fixture imports once
 * per test class. The fixture builds small busybox-based root filesystems, packs them as tar files
 * and imports them; one of them gets an apk script that logs its arguments. Each test then uses
 * its own service instance on a new temporary folder, while all tests share the fixture's imported
 * distributions. The tests cover listing and state, written configs, compliance reports, terminate
 * and shutdown, package updates, import errors and the activity log.
 */
using System.Formats.Tar;
using DraneNix.NodeEngine;

namespace DraneNix.Tests;

/// <summary>
/// Two distributions imported once, into the stand-in wsl.exe's fresh state folder that the test
/// command sets: the first, with an apk script that records its arguments, becomes the default.
/// </summary>
public sealed class WslDistributions
{
    /// <summary>
    /// Holds the source trees, the tar files and the installed roots.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("wsl-test").FullName;
    /// <summary>
    /// Unique names keep these imports from clashing with distributions that already exist.
    /// </summary>
    public string WithApk { get; } = MariaDbDirectory.Unique("alpine");
    public string Bare { get; } = MariaDbDirectory.Unique("bare");

    public WslDistributions()
    {
        // A constructor cannot await, so the imports block. WithApk is imported first, and the
        // listing test expects it to be the default with version 2, while Bare gets version 1.
        var service = new WslLifecycleService(Folder);
        service.ImportDistributionAsync(WithApk, RootOf(WithApk), BuildTar(WithApk, withApk: true), 2).GetAwaiter().GetResult();
        service.ImportDistributionAsync(Bare, RootOf(Bare), BuildTar(Bare, withApk: false), 1).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The config test finds etc/wsl.conf under this path, so it is the distribution's root
    /// filesystem.
    /// </summary>
    public string RootOf(string distribution) => Path.Combine(Folder, "installed", distribution);

    public string BuildTar(string name, bool withApk)
    {
        var source = Directory.CreateDirectory(Path.Combine(Folder, "source", name)).FullName;
        Directory.CreateDirectory(Path.Combine(source, "etc"));
        var bin = Directory.CreateDirectory(Path.Combine(source, "bin")).FullName;
        // Copies the host's /bin/busybox, so these tests need it to exist; sh and cat are relative
        // symlinks to it.
        File.Copy("/bin/busybox", Path.Combine(bin, "busybox"));
        File.CreateSymbolicLink(Path.Combine(bin, "sh"), "busybox");
        File.CreateSymbolicLink(Path.Combine(bin, "cat"), "busybox");
        if (withApk)
        {
            // The script appends its arguments to /apk.log inside the distribution, and the update
            // test reads that file back from the installed root.
            File.WriteAllText(Path.Combine(bin, "apk"), "#!/bin/sh\necho \"$@\" >> /apk.log\n");
            // The mode bits give the owner read, write and execute, and group and others read and
            // execute, so the script can run.
            File.SetUnixFileMode(Path.Combine(bin, "apk"), (UnixFileMode)0b111_101_101);
        }

        var tar = Path.Combine(Folder, name + ".tar");
        // With includeBaseDirectory false, etc and bin sit at the root of the tar.
        TarFile.CreateFromDirectory(source, tar, includeBaseDirectory: false);
        return tar;
    }
}

public class WslLifecycleServiceTests : IClassFixture<WslDistributions>
{
    private readonly WslDistributions _distros;
    /// <summary>
    /// Each test gets a service on its own new temporary folder, separate from the fixture's
    /// folder.
    /// </summary>
    private readonly WslLifecycleService _wsl = new(Directory.CreateTempSubdirectory("wsl-profile").FullName);

    public WslLifecycleServiceTests(WslDistributions distros)
    {
        _distros = distros;
    }

    private async Task<string> StateOf(string distribution) =>
        (await _wsl.ListDistributionsAsync()).Single(d => d.Name == distribution).State;

    [Fact]
    public async Task ListsImportedDistributionsWithStateVersionAndDefault()
    {
        // Shutting down first makes both distributions report Stopped, whatever earlier tests left
        // running.
        await _wsl.ShutdownAsync();
        var list = await _wsl.ListDistributionsAsync();

        Assert.Contains(new WslDistributionInfo(_distros.WithApk, "Stopped", 2, true), list);
        Assert.Contains(new WslDistributionInfo(_distros.Bare, "Stopped", 1, false), list);
        Assert.Contains($"Default Distribution: {_distros.WithApk}", await _wsl.GetWslStatusAsync());
        // This only checks that the engine update completes without throwing.
        await _wsl.UpdateWslEngineAsync();
    }

    [Fact]
    public async Task WritesAndReadsBackTheGlobalAndDistributionConfigs()
    {
        await _wsl.ApplyGlobalResourceLimitsAsync(new WslResourceLimits(Memory: "4GB", Processors: 2, SwapFile: @"C:\wsl\swap.vhdx", Firewall: false));
        await _wsl.ApplyDistroPrivacyConfigAsync(_distros.Bare, new WslPrivacyOptions(DisableWindowsInterop: false, GenerateHosts: false));

        // Backslashes in the swap path come out doubled, and dnsTunneling and autoProxy are
        // written as true although the limits never set them.
        Assert.Equal("[wsl2]\nmemory=4GB\nprocessors=2\nswapFile=C:\\\\wsl\\\\swap.vhdx\nfirewall=false\ndnsTunneling=true\nautoProxy=true\n",
            (await _wsl.ReadGlobalWslConfigAsync())!.ReplaceLineEndings("\n"));
        // Options left at their defaults still produce automount, interop and network sections.
        Assert.Equal("[automount]\nenabled=false\nmountFsTab=false\n\n[interop]\nenabled=true\nappendWindowsPath=false\n\n[network]\ngenerateHosts=false\n",
            (await _wsl.ReadDistroWslConfAsync(_distros.Bare)).ReplaceLineEndings("\n"));
        Assert.True(File.Exists(Path.Combine(_distros.RootOf(_distros.Bare), "etc", "wsl.conf")));
    }

    [Fact]
    public async Task ComplianceReportComparesEachExpectation()
    {
        var limits = new WslResourceLimits(Memory: "2GB");
        var privacy = new WslPrivacyOptions();
        await _wsl.ApplyGlobalResourceLimitsAsync(limits);
        await _wsl.ApplyDistroPrivacyConfigAsync(_distros.WithApk, privacy);

        var matching = await _wsl.BuildComplianceReportAsync(_distros.WithApk, limits, privacy);
        // Each with-expression changes one field, giving one global mismatch and one distro
        // mismatch, which makes two issues.
        var differing = await _wsl.BuildComplianceReportAsync(_distros.WithApk, limits with { Memory = "8GB" }, privacy with { DisableWindowsInterop = false });

        Assert.True(matching.IsWslAvailable && matching.GlobalConfigMatchesExpected && matching.DistroConfigMatchesExpected);
        Assert.Empty(matching.Issues);
        Assert.Null(matching.MdeHealthcheck);
        Assert.False(differing.GlobalConfigMatchesExpected || differing.DistroConfigMatchesExpected);
        Assert.Equal(2, differing.Issues.Count);
        // The report lists every distribution, not only the one being checked.
        Assert.Contains(differing.Distributions, d => d.Name == _distros.Bare);
        // Neither the report nor the direct call produces an MDE healthcheck here.
        Assert.Null(await _wsl.RunMdeHealthcheckAsync());
    }

    [Fact]
    public async Task TerminateStopsOneDistributionAndShutdownStopsAll()
    {
        // Reading wsl.conf leaves each distribution Running, which the terminate below relies on.
        await _wsl.ReadDistroWslConfAsync(_distros.WithApk);
        await _wsl.ReadDistroWslConfAsync(_distros.Bare);
        Assert.Equal("Running", await StateOf(_distros.WithApk));

        await _wsl.TerminateDistributionAsync(_distros.WithApk);
        Assert.Equal(("Stopped", "Running"), (await StateOf(_distros.WithApk), await StateOf(_distros.Bare)));
        await _wsl.ShutdownAsync();
        Assert.Equal("Stopped", await StateOf(_distros.Bare));
        // An unknown distribution name throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _wsl.TerminateDistributionAsync("missing"));
    }

    [Fact]
    public async Task UpdatesPackagesWithTheDistributionsPackageManager()
    {
        await _wsl.UpdateDistroPackagesAsync(_distros.WithApk);

        // apk.log is /apk.log inside the distribution, and it shows update ran before upgrade.
        Assert.Equal(["update", "upgrade"], File.ReadAllLines(Path.Combine(_distros.RootOf(_distros.WithApk), "apk.log")));
        // Bare has no apk, so updating its packages throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => _wsl.UpdateDistroPackagesAsync(_distros.Bare));
    }

    [Fact]
    public async Task ImportRefusesAMissingTarAndATakenName()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(() => _wsl.ImportDistributionAsync("new", _distros.RootOf("new"), "/nonexistent.tar"));
        // A name that is already taken is refused even with a valid tar and a new root.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _wsl.ImportDistributionAsync(_distros.Bare, _distros.RootOf("again"), _distros.BuildTar("again", withApk: false)));
    }

    [Fact]
    public async Task RecentActivityReturnsTheNewestEventsFirst()
    {
        await _wsl.GetWslStatusAsync();
        await _wsl.ListDistributionsAsync();

        // Keeps the two newest events, newest first, so the listing from the call just before
        // comes ahead of the status read.
        var events = _wsl.ReadRecentActivity(maxEvents: 2);

        Assert.Contains("WSL-Activity", _wsl.DiscoverRelevantEventLogs());
        Assert.Equal(["Distributions listed.", "Status read."], events.Select(e => e.Message));
        Assert.All(events, e => Assert.Equal(("WSL-Activity", "wsl.exe", "Information"), (e.LogName, e.ProviderName, e.LevelDisplayName)));
        // Strictly decreasing timestamps confirm the newest-first order.
        Assert.True(events[0].TimeCreated > events[1].TimeCreated);
    }
}
