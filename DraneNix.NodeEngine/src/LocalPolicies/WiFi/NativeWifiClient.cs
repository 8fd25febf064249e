/*
 * Wraps the Windows Native Wifi API in wlanapi.dll. The constructor opens a client handle, and
 * every other method passes that handle to list wireless interfaces, list an interface's profile
 * names, write profile XML, or delete a profile by name. The list calls receive memory allocated
 * by the API, copy each entry into a managed list, and free the memory with WlanFreeMemory in a
 * finally block. Any nonzero return code becomes a Win32Exception carrying that code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraneNix.NodeEngine.LocalPolicies.WiFi;

public sealed class NativeWifiClient : IDisposable
{
    private IntPtr _clientHandle;

    /// <summary>
    /// Mirrors one native interface entry; with the 256-character inline description,
    /// Marshal.SizeOf of this struct is the stride used to step through the returned array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_INTERFACE_INFO
    {
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string InterfaceDescription;

        /// <summary>
        /// The native interface state enum, carried as a plain int.
        /// </summary>
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_PROFILE_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;

        public uint Flags;
    }

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(
        uint dwClientVersion,
        IntPtr pReserved,
        out uint pdwNegotiatedVersion,
        out IntPtr phClientHandle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(
        IntPtr hClientHandle,
        IntPtr pReserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(
        IntPtr hClientHandle,
        IntPtr pReserved,
        out IntPtr ppInterfaceList);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr pMemory);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern int WlanGetProfileList(
        IntPtr hClientHandle,
        ref Guid pInterfaceGuid,
        IntPtr pReserved,
        out IntPtr ppProfileList);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern int WlanSetProfile(
        IntPtr hClientHandle,
        ref Guid pInterfaceGuid,
        uint dwFlags,
        [MarshalAs(UnmanagedType.LPWStr)] string strProfileXml,
        [MarshalAs(UnmanagedType.LPWStr)] string? strAllUserProfileSecurity,
        [MarshalAs(UnmanagedType.Bool)] bool bOverwrite,
        IntPtr pReserved,
        out uint pdwReasonCode);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern int WlanDeleteProfile(
        IntPtr hClientHandle,
        ref Guid pInterfaceGuid,
        string strProfileName,
        IntPtr pReserved);

    public NativeWifiClient()
    {
        // Requests client version 2 and discards the negotiated version; if this throws, no
        // instance exists to dispose.
        var rc = WlanOpenHandle(2, IntPtr.Zero, out _, out _clientHandle);
        if (rc != 0)
        {
            throw new Win32Exception(rc, "WlanOpenHandle failed.");
        }
    }

    public IReadOnlyList<Guid> GetInterfaceGuids()
    {
        var rc = WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out var listPtr);
        if (rc != 0)
        {
            throw new Win32Exception(rc, "WlanEnumInterfaces failed.");
        }

        try
        {
            // The native list header holds an item count and an index, two 4-byte fields, so
            // entries begin 8 bytes in; for example, entry 2 is read at listPtr + 8 + 2 * size.
            var count = Marshal.ReadInt32(listPtr);
            var itemPtr = IntPtr.Add(listPtr, 8);
            var size = Marshal.SizeOf<WLAN_INTERFACE_INFO>();
            var guids = new List<Guid>(count);

            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(
                    new IntPtr(itemPtr.ToInt64() + (i * size)));

                guids.Add(item.InterfaceGuid);
            }

            return guids;
        }
        finally
        {
            // Frees the API-allocated list even when marshalling throws; the GUIDs have already
            // been copied into managed memory.
            WlanFreeMemory(listPtr);
        }
    }

    public IReadOnlyList<string> GetProfileNames(Guid interfaceGuid)
    {
        // interfaceGuid is a by-value copy, so passing it by ref does not touch the caller's
        // value.
        var rc = WlanGetProfileList(_clientHandle, ref interfaceGuid, IntPtr.Zero, out var listPtr);
        if (rc != 0)
        {
            throw new Win32Exception(rc, "WlanGetProfileList failed.");
        }

        try
        {
            var count = Marshal.ReadInt32(listPtr);
            var itemPtr = IntPtr.Add(listPtr, 8);
            var size = Marshal.SizeOf<WLAN_PROFILE_INFO>();
            var names = new List<string>(count);

            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<WLAN_PROFILE_INFO>(
                    new IntPtr(itemPtr.ToInt64() + (i * size)));

                // Each name is copied into a managed string before the native list is freed in the
                // finally block.
                names.Add(item.ProfileName);
            }

            return names;
        }
        finally
        {
            WlanFreeMemory(listPtr);
        }
    }

    public void SetProfile(Guid interfaceGuid, string profileXml, bool allUsers)
    {
        // With 0 the profile is written for all users; WLAN_PROFILE_USER makes it a per-user
        // profile.
        const uint WLAN_PROFILE_ALL_USERS = 0;
        const uint WLAN_PROFILE_USER = 2;

        var flags = allUsers ? WLAN_PROFILE_ALL_USERS : WLAN_PROFILE_USER;

        var rc = WlanSetProfile(
            _clientHandle,
            ref interfaceGuid,
            flags,
            profileXml,
            null,
            true,
            IntPtr.Zero,
            out var reasonCode);

        if (rc != 0)
        {
            // The reason code holds the API's detail on why the profile XML was refused; it only
            // reaches the caller through this message text.
            throw new Win32Exception(rc, $"WlanSetProfile failed. ReasonCode={reasonCode}");
        }
    }

    public void DeleteProfile(Guid interfaceGuid, string profileName)
    {
        var rc = WlanDeleteProfile(_clientHandle, ref interfaceGuid, profileName, IntPtr.Zero);
        if (rc != 0)
        {
            throw new Win32Exception(rc, $"WlanDeleteProfile failed for profile {profileName}");
        }
    }

    public void Dispose()
    {
        // The guard and the zeroing make repeated Dispose calls close the handle only once; the
        // close result is ignored.
        if (_clientHandle != IntPtr.Zero)
        {
            _ = WlanCloseHandle(_clientHandle, IntPtr.Zero);
            _clientHandle = IntPtr.Zero;
        }
    }
}
