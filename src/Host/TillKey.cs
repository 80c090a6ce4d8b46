using System.Security.Cryptography;
using System.Text;

namespace Braverio.PosHost.Host;

/// <summary>A till's own signing key, an ECDSA P-256 key in a non-exportable CNG container: in the
/// TPM where one works, otherwise in the software key store.</summary>
public sealed class TillKey(string keyName = TillKey.DefaultName)
{
    public const string DefaultName = "QualeDor.Till";

    // The platform crypto provider is the TPM. It is preferred, not required, because not every
    // machine has a working TPM.
    private static readonly CngProvider[] Providers =
    [
        CngProvider.MicrosoftPlatformCryptoProvider,
        CngProvider.MicrosoftSoftwareKeyStorageProvider,
    ];

    /// <summary>True once a key exists.</summary>
    public bool Exists
    {
        // Each property opens and disposes its own handle, so no key handle outlives the call.
        get { using var key = Open(); return key is not null; }
    }

    /// <summary>The provider the key was made with: "tpm" or "software". Null while there is no key.</summary>
    public string? Storage
    {
        // The answer comes from whichever provider Open finds first, checking the TPM before the
        // software store.
        get { using var key = Open(); return key is null ? null : key.Provider == CngProvider.MicrosoftPlatformCryptoProvider ? "tpm" : "software"; }
    }

    /// <summary>Creates a new key and returns its public half as SubjectPublicKeyInfo.
    /// The private key is generated in a non-exportable container.</summary>
    public string Create(bool allowTpm = true)
    {
        // Any key that was already here goes, and is made again.
        Delete();

        // The providers are tried in order, the TPM first; allowTpm false skips it.
        foreach (var provider in allowTpm ? Providers : Providers[1..])
        {
            try
            {
                var parameters = new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                    KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
                };

                using var key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters);
                return PublicKeyOf(key);
            }
            catch (CryptographicException) when (provider == CngProvider.MicrosoftPlatformCryptoProvider)
            {
                // No TPM: fall back to a software key.
            }
        }

        throw new CryptographicException("The till key could not be created");
    }

    /// <summary>The SubjectPublicKeyInfo for this till, null while there is no key yet.</summary>
    public string? PublicKey()
    {
        using var key = Open();
        return key is null ? null : PublicKeyOf(key);
    }

    /// <summary>Signs a UTF-8 message with the key, returning the IEEE P1363 signature as base64.</summary>
    public string Sign(string message)
    {
        using var key = Open() ?? throw new InvalidOperationException("This till has no key: activate it first");
        using var ecdsa = new ECDsaCng(key);
        // P1363 gives a fixed 64-byte r‖s signature for P-256, not DER.
        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(signature);
    }

    /// <summary>Deletes this till's key. All of them are cleared, whichever provider they are
    /// stored under.</summary>
    public void Delete()
    {
        // Open returns the TPM key before the software one, so the loop ends only when both stores
        // hold no key by this name.
        while (Open() is { } key)
        {
            key.Delete();
        }
    }

    private CngKey? Open()
    {
        foreach (var provider in Providers)
        {
            try
            {
                // Exists is checked first because Open throws when the key is absent.
                if (CngKey.Exists(keyName, provider))
                {
                    return CngKey.Open(keyName, provider);
                }
            }
            catch (CryptographicException)
            {
                // One provider missing must not hide the key another found.
            }
        }
        return null;
    }

    /// <summary>SubjectPublicKeyInfo for a P-256 key, read through ECDsaCng.</summary>
    private static string PublicKeyOf(CngKey key)
    {
        using var ecdsa = new ECDsaCng(key);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }
}
