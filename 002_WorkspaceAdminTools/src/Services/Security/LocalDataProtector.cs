using System.Security.Cryptography;
using System.Text;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>
/// Encrypts local text values with AES-GCM under a key kept in the OS-protected secret store. The
/// purpose is bound as associated data, so a value only decrypts for the purpose it was written
/// for. Protected values carry the "wat-local:v1:" prefix; empty values stay empty.
/// </summary>
public sealed class LocalDataProtector
{
    private const string Prefix = "wat-local:v1:";
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private readonly ILocalSecretStore _secrets;
    private readonly string _keyName;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[]? _key;

    public LocalDataProtector(ILocalSecretStore? secrets, string keyName)
    {
        _secrets = secrets ?? OsProtectedSecretStore.Current;
        _keyName = keyName;
    }

    public async Task<string> ProtectAsync(string purpose, string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var key = await KeyAsync();
        var plain = Encoding.UTF8.GetBytes(value);
        var payload = new byte[NonceLength + TagLength + plain.Length];
        var nonce = payload.AsSpan(0, NonceLength);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, plain, payload.AsSpan(NonceLength + TagLength), payload.AsSpan(NonceLength, TagLength), Encoding.UTF8.GetBytes(purpose));
        CryptographicOperations.ZeroMemory(plain);
        return Prefix + Convert.ToBase64String(payload);
    }

    /// <summary>Values without the prefix were stored before protection and are returned as they are.</summary>
    public async Task<string> UnprotectAsync(string purpose, string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        var payload = Convert.FromBase64String(value[Prefix.Length..]);
        if (payload.Length < NonceLength + TagLength)
            throw new CryptographicException("The protected local value is invalid.");
        var key = await KeyAsync();
        var plain = new byte[payload.Length - NonceLength - TagLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(payload.AsSpan(0, NonceLength), payload.AsSpan(NonceLength + TagLength), payload.AsSpan(NonceLength, TagLength), plain, Encoding.UTF8.GetBytes(purpose));
            return Encoding.UTF8.GetString(plain);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// A missing key is created and read back before first use, so a store that drops writes fails
    /// here instead of leaving values that can never be decrypted.
    /// </summary>
    private async Task<byte[]> KeyAsync()
    {
        if (_key is not null) return _key;
        await _gate.WaitAsync();
        try
        {
            if (_key is not null) return _key;
            var key = await _secrets.GetAsync(_keyName);
            if (key is null)
            {
                key = RandomNumberGenerator.GetBytes(32);
                await _secrets.SetAsync(_keyName, key);
                var verified = await _secrets.GetAsync(_keyName);
                if (verified is null || !CryptographicOperations.FixedTimeEquals(key, verified))
                    throw new CryptographicException("Secure local key storage could not be verified.");
            }
            if (key.Length != 32)
                throw new CryptographicException("The OS-protected local encryption key is unavailable.");
            return _key = key;
        }
        finally { _gate.Release(); }
    }
}
