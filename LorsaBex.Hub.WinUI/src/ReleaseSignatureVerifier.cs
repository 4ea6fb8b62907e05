using System.Security.Cryptography;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Checks the detached signature of a downloaded package: Base64 of an ECDSA P-256 signature in DER
/// (Rfc3279DerSequence) over the package's 32-byte SHA-256. One public key for the hub's own
/// releases, one for IXROTO's; their private halves never ship with the hub.
/// </summary>
internal static class ReleaseSignatureVerifier
{
    private const string HubPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEf2haUPg4iKB/5rpc/IYTF69zFxek
        7stpdbs2Jlq9OWkdI2HDUoryuA8UGD/Gr5v1ui7tGU68rZHtAogyfyX37w==
        -----END PUBLIC KEY-----
        """;

    private const string IxrotoPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETTaxrX6naStkr0gXZCuzJdoOj1pc
        Eob+7oxtnzmDGthq9LwfapeYakdK9TNr4y6Zrh18jks+JPnbVZxz3vPPdA==
        -----END PUBLIC KEY-----
        """;

    public static bool VerifyHub(byte[] sha256, string signature) => Verify(HubPublicKeyPem, sha256, signature);

    public static bool VerifyIxroto(byte[] sha256, string signature) => Verify(IxrotoPublicKeyPem, sha256, signature);

    /// <summary>
    /// Any bad input (a digest that is not 32 bytes, a signature that is not Base64 or not DER)
    /// gives false, never an exception.
    /// </summary>
    private static bool Verify(string publicKeyPem, byte[] sha256, string signature)
    {
        try
        {
            if (sha256 is not { Length: 32 } || string.IsNullOrWhiteSpace(signature)) return false;
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyHash(sha256, Convert.FromBase64String(signature.Trim()), DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }
}
