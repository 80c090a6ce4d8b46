// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not run off
// Windows. It is compiled only into builds made on another OS, so TillDatabase runs there unchanged.
// Data is sealed with AES-GCM under one random key kept in a file of the current user's local
// application data; the entropy is bound in as associated data. The scope is not told apart.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    /// <summary>The nonce, the tag, then the sealed bytes.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    /// <summary>Throws CryptographicException for other entropy, another key or altered bytes.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not sealed data");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), data, optionalEntropy);
        return data;
    }

    static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-stand-in");
        var file = Path.Combine(folder, "user.key");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(folder);
            // Written aside and moved in, so two processes starting at once end up with one key.
            var fresh = Path.Combine(folder, Path.GetRandomFileName());
            File.WriteAllBytes(fresh, RandomNumberGenerator.GetBytes(32));
            try { File.Move(fresh, file); }
            catch (IOException) { File.Delete(fresh); }
        }
        return File.ReadAllBytes(file);
    }
}
