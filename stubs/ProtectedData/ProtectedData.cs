// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the account
// library only when it is not built on Windows. It encrypts with AES-GCM under a key kept for the
// current user in .ellerio/dpapi.key in the user's profile, made on first use; the entropy is bound
// as associated data, so Unprotect with other entropy throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // Compiled only off Windows, where UnixCreateMode is supported.
#pragma warning disable CA1416
    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ellerio", "dpapi.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var file = new FileStream(path, new FileStreamOptions
               { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            file.Write(key);
        return key;
    }
#pragma warning restore CA1416
}
