using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public sealed partial record AppUpdate
{
    /// <summary>The feed's "signature": base64 of an ECDSA P-256 / SHA-256 DER signature over
    /// SignedText(feed). Any trusted key may have made it; a missing or bad one is unsigned.</summary>
    private static bool Signed(JsonNode feed)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(JsonFields.String(feed, "signature") ?? ""); }
        catch (FormatException) { return false; }
        if (signature.Length == 0) return false;
        var text = Encoding.UTF8.GetBytes(SignedText(feed));
        foreach (var key in TrustedKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (ecdsa.VerifyData(text, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return false;
    }
}
