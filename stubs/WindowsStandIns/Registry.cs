// Stand-in for the Windows registry behind Microsoft.Win32.Registry: one in-process key tree for
// HKEY_LOCAL_MACHINE and HKEY_USERS, with names compared ignoring case as Windows does.
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
        public static readonly RegistryKey Users = new("HKEY_USERS");
    }

    public enum RegistryValueOptions
    {
        None,
        DoNotExpandEnvironmentNames
    }

    public enum RegistryValueKind
    {
        String = 1,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    public sealed class RegistryKey : IDisposable
    {
        private static readonly object Sync = new();
        private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

        internal RegistryKey(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The key has no native handle; the handle is an invalid one that owns nothing.
        /// </summary>
        public SafeRegistryHandle Handle => new(IntPtr.Zero, ownsHandle: false);

        /// <summary>
        /// writable is ignored, so every key returned can be written; Windows gives a read-only key
        /// for false and refuses writes to it.
        /// </summary>
        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            lock (Sync)
            {
                var key = this;
                foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!key._subKeys.TryGetValue(part, out key))
                        return null;
                }
                return key;
            }
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            lock (Sync)
            {
                var key = this;
                foreach (var part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!key._subKeys.TryGetValue(part, out var child))
                        key._subKeys[part] = child = new RegistryKey($@"{key.Name}\{part}");
                    key = child;
                }
                return key;
            }
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            lock (Sync)
            {
                var separator = subkey.LastIndexOf('\\');
                var parent = separator < 0 ? this : OpenSubKey(subkey[..separator], writable: true);
                if (!(parent?._subKeys.Remove(subkey[(separator + 1)..]) ?? false) && throwOnMissingSubKey)
                    throw new ArgumentException($"The subkey '{subkey}' does not exist.");
            }
        }

        public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
        {
            lock (Sync)
                return _values.TryGetValue(name ?? string.Empty, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// As on Windows, an int is stored as a DWORD, a string array as REG_MULTI_SZ, and any other
        /// value as its text.
        /// </summary>
        public void SetValue(string? name, object value) =>
            SetValue(name, value, value switch
            {
                int => RegistryValueKind.DWord,
                string[] => RegistryValueKind.MultiString,
                _ => RegistryValueKind.String
            });

        /// <summary>
        /// A value that does not fit the kind fails with the conversion's own exception here;
        /// Windows throws ArgumentException.
        /// </summary>
        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            lock (Sync)
                _values[name ?? string.Empty] = valueKind switch
                {
                    RegistryValueKind.DWord => Convert.ToInt32(value),
                    RegistryValueKind.QWord => Convert.ToInt64(value),
                    RegistryValueKind.MultiString => (string[])value,
                    _ => value.ToString() ?? string.Empty
                };
        }

        /// <summary>
        /// Dispose does nothing, so a key stays usable after it; Windows throws
        /// ObjectDisposedException on later calls.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Win32.SafeHandles
{
    public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle() => true;
    }
}
