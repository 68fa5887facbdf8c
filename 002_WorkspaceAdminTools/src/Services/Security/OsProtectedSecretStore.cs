/*
 * Picks one ILocalSecretStore per process for the host platform. It also supplies a macOS Keychain
 * implementation that stores each secret as a generic password, found by service name plus
 * account. The choice is made lazily on the first access to Current and then cached, so later
 * changes to demo mode have no effect. The Keychain class runs each native call inside Task.Run
 * and turns failure statuses into exceptions through Ensure. It releases returned item references
 * and password buffers in finally blocks.
 */
#nullable enable
using System.Runtime.InteropServices;
using System.Text;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>Selects the host operating system's protected credential store.</summary>
public static class OsProtectedSecretStore
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Create at most once, even when several threads reach
    /// Current together.
    /// </summary>
    private static readonly Lazy<ILocalSecretStore> CurrentStore = new(Create);
    public static ILocalSecretStore Current => CurrentStore.Value;

    private static ILocalSecretStore Create()
    {
        // The standalone Demo keeps every secret in memory, so it never touches an OS store.
        if (WorkspaceAdminTools.Services.Demo.DemoIsolationGate.IsActive) return new InMemoryLocalSecretStore();
        if (OperatingSystem.IsWindows()) return new WindowsDpapiSecretStore();
        // On macOS the raw Keychain store sits under two wrappers. IsSessionCredential is passed
        // as the predicate for the outer session-caching layer.
        if (OperatingSystem.IsMacOS()) return new SessionCachingSecretStore(
            new ConsolidatedKeychainSecretStore(new MacKeychainSecretStore()),
            SessionCachingSecretStore.IsSessionCredential);
        if (OperatingSystem.IsLinux()) return new LinuxSecretServiceStore();
        // Any other OS fails on the first use of Current rather than falling back to storage
        // without OS protection.
        throw new PlatformNotSupportedException("Secure local credential storage is unavailable on this platform.");
    }
}

/// <summary>Generic-password keychain storage under the WAT service name.</summary>
internal sealed class MacKeychainSecretStore : ILocalSecretStore
{
    /// <summary>
    /// Every item shares this service name, and the secret key becomes the account name, so each
    /// key maps to one generic-password item.
    /// </summary>
    private const string Service = "com.zaldafen.workspaceadmintools";
    /// <summary>
    /// ItemNotFound is the Keychain status for a missing item. Callers treat it as an expected
    /// result, not as an error.
    /// </summary>
    private const int Success = 0, ItemNotFound = -25300;

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainFindGenericPassword(nint keychain, uint serviceLength,
        byte[] service, uint accountLength, byte[] account, out uint passwordLength,
        out nint passwordData, out nint itemRef);
    /// <summary>
    /// This overload passes null length and data pointers, so a lookup returns only the item
    /// reference and no password copy that would need freeing.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainFindGenericPassword(nint keychainOrArray, uint serviceLength,
        byte[] service, uint accountLength, byte[] account, nint passwordLength, nint passwordData,
        out nint itemRef);
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength,
        byte[] service, uint accountLength, byte[] account, uint passwordLength,
        byte[] passwordData, out nint itemRef);
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemModifyAttributesAndData(nint itemRef, nint attrList,
        uint length, byte[] data);
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemDelete(nint itemRef);
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecKeychainItemFreeContent(nint attrList, nint data);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Cancellation is checked only before the native lookup starts. A missing item yields null,
    /// and an empty stored value yields an empty array.
    /// </summary>
    public Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (status, length, data, item) = Find(key);
        try
        {
            if (status == ItemNotFound) return null;
            Ensure(status, "read");
            // The checked cast turns a length above int.MaxValue into an OverflowException rather
            // than a negative array size.
            var bytes = new byte[checked((int)length)];
            if (length > 0) Marshal.Copy(data, bytes, 0, checked((int)length));
            return bytes;
        }
        finally
        {
            // Runs on every path, including the not-found and error cases, so neither the password
            // buffer nor the item reference is left unreleased.
            if (data != nint.Zero) SecKeychainItemFreeContent(nint.Zero, data);
            if (item != nint.Zero) CFRelease(item);
        }
    }, cancellationToken);

    public Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (status, item) = FindItemOnly(key);
        try
        {
            // An existing item is updated in place, which keeps one item per key instead of adding
            // a duplicate.
            if (status == Success)
            {
                Ensure(SecKeychainItemModifyAttributesAndData(item, nint.Zero, checked((uint)value.Length), value), "update");
                return;
            }
            // Any status other than found or not found aborts here, before an add is attempted.
            if (status != ItemNotFound) Ensure(status, "find");
            var serviceName = Encoding.UTF8.GetBytes(Service);
            var account = Encoding.UTF8.GetBytes(key);
            Ensure(SecKeychainAddGenericPassword(nint.Zero, (uint)serviceName.Length, serviceName,
                (uint)account.Length, account, (uint)value.Length, value, out var added), "store");
            if (added != nint.Zero) CFRelease(added);
        }
        finally { if (item != nint.Zero) CFRelease(item); }
    }, cancellationToken);

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (status, item) = FindItemOnly(key);
        try
        {
            // Deleting a missing key does nothing, so repeated deletes succeed.
            if (status == Success) Ensure(SecKeychainItemDelete(item), "delete");
            else if (status != ItemNotFound) Ensure(status, "find");
        }
        finally { if (item != nint.Zero) CFRelease(item); }
    }, cancellationToken);

    /// <summary>
    /// The Keychain call takes UTF-8 bytes with explicit lengths rather than null-terminated
    /// strings. The caller must free the returned data and release the item.
    /// </summary>
    private static (int Status, uint Length, nint Data, nint Item) Find(string key)
    {
        var service = Encoding.UTF8.GetBytes(Service);
        var account = Encoding.UTF8.GetBytes(key);
        var status = SecKeychainFindGenericPassword(nint.Zero, (uint)service.Length, service,
            (uint)account.Length, account, out var length, out var data, out var item);
        return (status, length, data, item);
    }
    private static (int Status, nint Item) FindItemOnly(string key)
    {
        var service = Encoding.UTF8.GetBytes(Service);
        var account = Encoding.UTF8.GetBytes(key);
        var status = SecKeychainFindGenericPassword(nint.Zero, (uint)service.Length, service,
            (uint)account.Length, account, nint.Zero, nint.Zero, out var item);
        return (status, item);
    }
    /// <summary>
    /// The message carries the numeric status, since that is the only detail the native call
    /// returns.
    /// </summary>
    private static void Ensure(int status, string operation)
    {
        if (status != Success) throw new InvalidOperationException($"macOS Keychain could not {operation} Workspace Admin Tools secure data (status {status}).");
    }
}
