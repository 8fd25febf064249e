/*
 * Drives the WiFi policy path end to end. Values written under the machine and per-user policy
 * keys are read by WiFiPolicyRegistryReader and merged into one effective policy.
 * WiFiPolicyEnforcementService then applies that policy through NativeWifiPolicyApplicator, which
 * writes profile files into per-interface folders. The constructor resets the WLAN folder and both
 * registry trees for every test, so no state carries over. The remaining tests check the reader's
 * parsing rules and call NativeWifiClient directly.
 */
using System.ComponentModel;
using System.Security.Principal;
using DraneNix.NodeEngine.LocalPolicies.WiFi;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace DraneNix.Tests;

/// <summary>
/// Policy values go into the registry stand-in as on Windows; profiles land in the Native Wifi
/// stand-in's interface folders, under the folder the test command names in DRANENIX_WLAN_DIR.
/// </summary>
public class WiFiPolicyTests
{
    private const string Sid = "S-1-5-21-10-20-30-1001";
    /// <summary>
    /// This is a static initializer, so a missing variable makes every test in the class fail at
    /// once instead of writing somewhere else.
    /// </summary>
    private static readonly string WlanFolder = Environment.GetEnvironmentVariable("DRANENIX_WLAN_DIR")
        ?? throw new InvalidOperationException("DRANENIX_WLAN_DIR is not set; run the tests through test.sh");

    /// <summary>
    /// Two fresh interface ids per test let the assertions confirm that profiles reach every
    /// interface, not just the first.
    /// </summary>
    private readonly Guid[] _interfaces = [Guid.NewGuid(), Guid.NewGuid()];
    private readonly WiFiPolicyRegistryReader _reader = new();
    private readonly WiFiPolicyEnforcementService _service;

    public WiFiPolicyTests()
    {
        // Removes the interface folders left by earlier tests, then creates only this instance's
        // two, so exactly these interfaces exist.
        foreach (var dir in Directory.GetDirectories(WlanFolder))
            Directory.Delete(dir, recursive: true);
        foreach (var id in _interfaces)
            Directory.CreateDirectory(Path.Combine(WlanFolder, id.ToString()));
        // Passing throwOnMissingSubKey false means a first run with no keys present does not
        // throw.
        Registry.LocalMachine.DeleteSubKeyTree(WiFiPolicySnapshot.PolicyRelativePath, throwOnMissingSubKey: false);
        Registry.Users.DeleteSubKeyTree(Sid, throwOnMissingSubKey: false);

        _service = new WiFiPolicyEnforcementService(_reader, new NativeWifiPolicyApplicator(NullLogger<NativeWifiPolicyApplicator>.Instance),
            NullLogger<WiFiPolicyEnforcementService>.Instance);
    }

    /// <summary>
    /// CreateSubKey opens the key if it already exists, so these helpers can be called repeatedly.
    /// </summary>
    private static RegistryKey MachinePolicy() => Registry.LocalMachine.CreateSubKey(WiFiPolicySnapshot.PolicyRelativePath);

    /// <summary>
    /// The user path nests the policy path under the SID's hive in HKEY_USERS.
    /// </summary>
    private static RegistryKey UserPolicy() => Registry.Users.CreateSubKey($@"{Sid}\{WiFiPolicySnapshot.PolicyRelativePath}");

    /// <summary>
    /// Office relies on the defaults, while Guest sets open authentication, no encryption, manual
    /// connection and a hidden network. The &amp; in the password exercises XML escaping.
    /// </summary>
    private const string TwoProfiles = """
        [{"profileName": "Office", "ssid": "office-net", "password": "secret&1"},
         {"profileName": "Guest", "ssid": "guest-net", "authentication": "open", "encryption": "none", "autoConnect": false, "hidden": true}]
        """;

    /// <summary>
    /// File names are sorted so the assertions do not depend on directory listing order.
    /// </summary>
    private string[] ProfilesOn(Guid id) =>
        Directory.GetFiles(Path.Combine(WlanFolder, id.ToString())).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task MachinePolicyWritesEveryManagedProfileOnEachInterface()
    {
        MachinePolicy().SetValue(WiFiPolicySnapshot.ManagedWiFiProfilesPayloadValueName, TwoProfiles);

        await _service.ApplyForMachineAsync(CancellationToken.None);
        // Applying twice must still leave exactly two files per interface.
        await _service.ApplyForMachineAsync(CancellationToken.None);

        Assert.All(_interfaces, id => Assert.Equal(["Guest", "Office"], ProfilesOn(id)));
        var office = File.ReadAllText(Path.Combine(WlanFolder, _interfaces[0].ToString(), "Office"));
        var guest = File.ReadAllText(Path.Combine(WlanFolder, _interfaces[1].ToString(), "Guest"));
        Assert.Contains("<name>office-net</name>", office);
        // The & is written as &amp;, which keeps the profile XML well formed.
        Assert.Contains("<keyMaterial>secret&amp;1</keyMaterial>", office);
        Assert.Contains("<connectionMode>auto</connectionMode>", office);
        Assert.Contains("<nonBroadcast>true</nonBroadcast>", guest);
        Assert.Contains("<connectionMode>manual</connectionMode>", guest);
        // With open authentication the shared key block is left out entirely.
        Assert.DoesNotContain("sharedKey", guest);
    }

    [Fact]
    public async Task UnmanagedProfilesGoWhenNotAllowedAndEveryProfileGoesWithoutWiFi()
    {
        var foreign = Path.Combine(WlanFolder, _interfaces[0].ToString(), "Cafe");
        File.WriteAllText(foreign, "<WLANProfile><name>Cafe</name></WLANProfile>");
        var policy = MachinePolicy();
        policy.SetValue(WiFiPolicySnapshot.ManagedWiFiProfilesPayloadValueName, TwoProfiles);

        await _service.ApplyForMachineAsync(CancellationToken.None);
        // With no AllowUnmanagedWiFi value set, the foreign Cafe file survives the apply.
        Assert.True(File.Exists(foreign));

        // Setting the value to 0 removes Cafe while the managed profiles stay.
        policy.SetValue(WiFiPolicySnapshot.AllowUnmanagedWiFiValueName, 0);
        await _service.ApplyForMachineAsync(CancellationToken.None);
        Assert.Equal(["Guest", "Office"], ProfilesOn(_interfaces[0]));

        policy.SetValue(WiFiPolicySnapshot.AllowWiFiValueName, 0);
        // Applying for a user still honours the machine AllowWiFi = 0, so every profile goes,
        // managed ones included.
        await _service.ApplyForUserAsync(new SecurityIdentifier(Sid), CancellationToken.None);
        Assert.All(_interfaces, id => Assert.Empty(ProfilesOn(id)));
    }

    [Fact]
    public void MachineValuesWinAndUserValuesFillTheRest()
    {
        MachinePolicy().SetValue(WiFiPolicySnapshot.AllowWiFiValueName, 0);
        var user = UserPolicy();
        user.SetValue(WiFiPolicySnapshot.AllowWiFiValueName, 1);
        user.SetValue(WiFiPolicySnapshot.AllowUserWiFiChangesValueName, 1);

        var policy = _reader.ReadEffectivePolicy(new SecurityIdentifier(Sid));

        // The machine's 0 overrides the user's 1 for AllowWiFi, while AllowUserWiFiChanges, set
        // only for the user, comes through as true.
        Assert.Equal((false, true), (policy.AllowWiFi, policy.AllowUserWiFiChanges));
        // Source names both contributing keys, machine first, joined by " > ".
        Assert.Equal($@"Machine(HKLM\Software\Policies\DraneNix\WiFi) > User(HKU\{Sid}\Software\Policies\DraneNix\WiFi)", policy.Source);
    }

    [Fact]
    public void AUserWhoseHiveIsNotLoadedAddsNothing()
    {
        var unloaded = new SecurityIdentifier("S-1-5-21-10-20-30-9999");
        // A SID with no loaded hive yields NotConfigured with HasAnyValue false; once the machine
        // key has a value, Source names only that key.
        Assert.Equal(("NotConfigured", false), (_reader.ReadEffectivePolicy(unloaded).Source, _reader.ReadEffectivePolicy(unloaded).HasAnyValue));

        MachinePolicy().SetValue(WiFiPolicySnapshot.AllowWiFiValueName, 1);

        Assert.Equal(@"HKLM\Software\Policies\DraneNix\WiFi", _reader.ReadEffectivePolicy(unloaded).Source);
    }

    [Fact]
    public void PayloadsAndNumbersReadAsTheReaderSays()
    {
        var machine = MachinePolicy();
        // The payload is stored as a multi-string, and the reader still returns the profiles in
        // payload order.
        machine.SetValue(WiFiPolicySnapshot.ManagedWiFiProfilesPayloadValueName, TwoProfiles.Split('\n'));
        machine.SetValue(WiFiPolicySnapshot.AllowWiFiValueName, 0);
        machine.SetValue(WiFiPolicySnapshot.AllowUnmanagedWiFiValueName, 7L, RegistryValueKind.QWord);
        machine.SetValue(WiFiPolicySnapshot.AllowOpenWiFiAutoConnectValueName, 1L << 40, RegistryValueKind.QWord);
        machine.SetValue(WiFiPolicySnapshot.AllowWiFiHotspotAndTetheringValueName, "0");
        machine.SetValue(WiFiPolicySnapshot.AllowUserWiFiChangesValueName, "yes");

        var policy = _reader.ReadEffectivePolicy(null!);

        Assert.Equal(["Office", "Guest"], policy.ManagedProfiles.Select(p => p.ProfileName));
        // Worked mapping: DWORD 0 is false, QWord 7 is true, QWord 1 << 40 is null, string "0" is
        // false, and string "yes" is null.
        Assert.Equal<bool?[]>([false, true, null, false, null],
            [policy.AllowWiFi, policy.AllowUnmanagedWiFi, policy.AllowOpenWiFiAutoConnect, policy.AllowWiFiHotspotAndTethering, policy.AllowUserWiFiChanges]);

        // Malformed JSON does not throw: the value still counts toward HasAnyValue, while
        // ManagedProfiles comes back empty.
        machine.SetValue(WiFiPolicySnapshot.ManagedWiFiProfilesPayloadValueName, "[{not json");
        policy = _reader.ReadEffectivePolicy(null!);
        Assert.True(policy.HasAnyValue);
        Assert.Empty(policy.ManagedProfiles);
    }

    [Fact]
    public void DeletingAMissingProfileThrows()
    {
        using var client = new NativeWifiClient();

        // The failure surfaces as a Win32Exception carrying a native error code, not as a return
        // value.
        var error = Assert.Throws<Win32Exception>(() => client.DeleteProfile(_interfaces[0], "missing"));
        Assert.Equal(1168, error.NativeErrorCode);
    }

    [Fact]
    public void AProfileForOneUserIsSetAsAPerUserProfile()
    {
        using var client = new NativeWifiClient();

        // With allUsers false, a sidecar file named after the profile, with a leading dot and a
        // .flags suffix, is written next to it.
        client.SetProfile(_interfaces[0], "<WLANProfile><name>Home</name></WLANProfile>", allUsers: false);

        Assert.Equal("2", File.ReadAllText(Path.Combine(WlanFolder, _interfaces[0].ToString(), ".Home.flags")).Trim());
    }
}
