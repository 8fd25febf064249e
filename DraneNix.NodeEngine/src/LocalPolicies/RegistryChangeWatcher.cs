/*
 * Waits asynchronously for a change under a registry key by having RegNotifyChangeKeyValue signal
 * an AutoResetEvent. Each WaitForChangeAsync call re-arms the notification, then blocks a
 * thread-pool thread on the event until either the registry or cancellation sets it. The watcher
 * owns the key passed in and disposes it together with the event.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraneNix.NodeEngine.LocalPolicies;

public sealed class RegistryChangeWatcher : IDisposable
{
    private readonly RegistryKey _key;
    /// <summary>
    /// Shared by the native notification and the cancellation callback; being auto-reset, each
    /// signal releases one wait and then clears itself.
    /// </summary>
    private readonly AutoResetEvent _event = new(false);
    private readonly bool _watchSubtree;
    private readonly RegChangeNotifyFilter _filter;
    private bool _disposed;

    [Flags]
    public enum RegChangeNotifyFilter : uint
    {
        Name = 1u,
        Attributes = 2u,
        LastSet = 4u,
        Security = 8u,
        ThreadAgnostic = 268435456u
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree,
        RegChangeNotifyFilter dwNotifyFilter,
        SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

    public RegistryChangeWatcher(
        RegistryKey key,
        bool watchSubtree = true,
        RegChangeNotifyFilter filter = RegChangeNotifyFilter.Name | RegChangeNotifyFilter.LastSet)
    {
        _key = key ?? throw new ArgumentNullException(nameof(key));
        _watchSubtree = watchSubtree;
        _filter = filter;
    }

    public async Task WaitForChangeAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Registered before arming, so a cancellation at any later point sets the event and wakes
        // the blocked wait below; the registration is removed when the method exits.
        using var registration = cancellationToken.Register(() => _event.Set());

        Arm();

        await Task.Run(() => _event.WaitOne(), cancellationToken).ConfigureAwait(false);

        // Reached both on a real change and on a cancellation wake-up; this check tells the two
        // apart, so cancellation surfaces as OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private void Arm()
    {
        var rc = RegNotifyChangeKeyValue(
            _key.Handle,
            _watchSubtree,
            _filter,
            _event.SafeWaitHandle,
            fAsynchronous: true);

        if (rc != 0)
        {
            throw new Win32Exception(rc, "RegNotifyChangeKeyValue failed.");
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(RegistryChangeWatcher));
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The key given to the constructor is disposed here, so callers must not keep using it
        // afterwards.
        _event.Dispose();
        _key.Dispose();
        _disposed = true;
    }
}
