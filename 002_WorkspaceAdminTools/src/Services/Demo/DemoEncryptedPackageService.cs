using System.Security.Cryptography;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// Encrypts Demo deployment package content with AES-GCM under a key that lives only for this
/// process. The output is nonce, tag and ciphertext, in that order.
/// </summary>
public static class DemoEncryptedPackageService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    public static byte[] EncryptForSelfTest(byte[] plaintext)
    {
        var output = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plaintext, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    /// <summary>
    /// Throws when the package is too short or was altered, since the tag no longer matches.
    /// </summary>
    public static byte[] DecryptForSelfTest(byte[] package)
    {
        if (package.Length < NonceSize + TagSize)
            throw new CryptographicException("The Demo package is too short to be an encrypted package.");
        var plaintext = new byte[package.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key, TagSize);
        aes.Decrypt(package.AsSpan(0, NonceSize), package.AsSpan(NonceSize + TagSize), package.AsSpan(NonceSize, TagSize), plaintext);
        return plaintext;
    }
}
