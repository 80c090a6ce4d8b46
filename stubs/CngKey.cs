// Stand-in for Windows CNG key storage (CngKey, ECDsaCng and their parameter types in
// System.Security.Cryptography), which does not run off Windows. It is compiled only into builds
// made on another OS, so TillKey runs there unchanged, with only the members TillKey uses.
// Keys are P-256 keys kept as files per provider in the current user's local application data.
// There is no TPM: creating a key under the platform provider throws, as on a PC without one.
// Export policy and key usage are taken but not enforced.
namespace System.Security.Cryptography;

public sealed record CngProvider(string Provider)
{
    public static CngProvider MicrosoftPlatformCryptoProvider { get; } = new("Microsoft Platform Crypto Provider");
    public static CngProvider MicrosoftSoftwareKeyStorageProvider { get; } = new("Microsoft Software Key Storage Provider");
}

public sealed record CngAlgorithm(string Algorithm)
{
    public static CngAlgorithm ECDsaP256 { get; } = new("ECDSA_P256");
}

public enum CngExportPolicies { None }

public enum CngKeyUsages { Signing = 2 }

public enum CngKeyCreationOptions { OverwriteExistingKey = 0x80 }

public sealed class CngKeyCreationParameters
{
    public CngProvider? Provider { get; set; }
    public CngExportPolicies ExportPolicy { get; set; }
    public CngKeyUsages KeyUsage { get; set; }
    public CngKeyCreationOptions KeyCreationOptions { get; set; }
}

public sealed class CngKey : IDisposable
{
    readonly string _file;

    CngKey(string file, CngProvider provider, ECDsa key) => (_file, Provider, Key) = (file, provider, key);

    public CngProvider Provider { get; }

    internal ECDsa Key { get; }

    public static bool Exists(string keyName, CngProvider provider) => File.Exists(FileOf(keyName, provider));

    public static CngKey Open(string keyName, CngProvider provider)
    {
        var file = FileOf(keyName, provider);
        if (!File.Exists(file))
            throw new CryptographicException($"No key named {keyName} in {provider.Provider}");
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(file), out _);
        return new CngKey(file, provider, key);
    }

    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
    {
        var provider = parameters.Provider ?? CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (provider == CngProvider.MicrosoftPlatformCryptoProvider)
            throw new CryptographicException("There is no TPM on this machine");
        var file = FileOf(keyName, provider);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, key.ExportPkcs8PrivateKey());
        return new CngKey(file, provider, key);
    }

    public void Delete()
    {
        File.Delete(_file);
        Dispose();
    }

    public void Dispose() => Key.Dispose();

    static string FileOf(string keyName, CngProvider provider) => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "cng-stand-in", provider.Provider, keyName + ".key");
}

/// <summary>ECDSA with a CNG key, through the stand-in's key.</summary>
public sealed class ECDsaCng(CngKey key) : IDisposable
{
    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
        key.Key.SignData(data, hashAlgorithm, signatureFormat);

    public byte[] ExportSubjectPublicKeyInfo() => key.Key.ExportSubjectPublicKeyInfo();

    // The key stays with its CngKey, which disposes it.
    public void Dispose() { }
}
