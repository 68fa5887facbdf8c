/*
 * Stores each secret as a DPAPI-encrypted file under the user's local application data folder, one
 * file per key. Keys are hashed with SHA-256 into the file name. Values pass through Transform,
 * which copies them into unmanaged memory and calls CryptProtectData or CryptUnprotectData. Each
 * write goes through a permission-restricted temporary file, and cancellation is checked only
 * before work starts.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WorkspaceAdminTools.Services.Security;

internal sealed class WindowsDpapiSecretStore : ILocalSecretStore
{
    private const int UiForbidden = 1;
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkspaceAdminTools", "SecureStorage");

    public Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(key);
        // A missing file reads as null, while a file that cannot be decrypted throws
        // InvalidOperationException from Transform.
        return Task.FromResult(File.Exists(path) ? Unprotect(File.ReadAllBytes(path)) : null);
    }

    public Task SetAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The directory is restricted before any file is written into it.
        LocalStoragePermissions.RestrictDirectory(_directory);
        var path = PathFor(key);
        var temporary = path + ".tmp";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous value file in place.
        File.WriteAllBytes(temporary, Protect(value));
        LocalStoragePermissions.RestrictFile(temporary);
        File.Move(temporary, path, overwrite: true);
        LocalStoragePermissions.RestrictFile(path);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathFor(string key)
    {
        // The key text never appears on disk; the file name is 64 lowercase hex characters plus
        // .bin.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(_directory, digest + ".bin");
    }

    private static byte[] Protect(byte[] value) => Transform(value, protect: true);
    private static byte[] Unprotect(byte[] value) => Transform(value, protect: false);

    private static byte[] Transform(byte[] value, bool protect)
    {
        // DPAPI takes a pointer and a length, so the managed bytes are copied into unmanaged
        // memory, which the outer finally frees.
        var input = Marshal.AllocHGlobal(value.Length);
        try
        {
            Marshal.Copy(value, 0, input, value.Length);
            // No extra entropy and no machine-scope flag are passed, so the data is protected for
            // the current Windows user.
            var inputBlob = new DataBlob { Length = value.Length, Data = input };
            // UI is explicitly forbidden: the OS returns an error instead of prompting.
            var ok = protect
                ? CryptProtectData(ref inputBlob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output)
                : CryptUnprotectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            if (!ok) throw new InvalidOperationException("Windows protected credential storage failed.");
            try
            {
                // DPAPI allocates the output buffer, so it is released with LocalFree once its
                // bytes are copied.
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, output.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { Marshal.FreeHGlobal(input); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int Length; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
}
