using System;
using System.Security.Cryptography;
using System.Text;

namespace TS.Installation;

/// <summary>
/// Checks the signature of an update feed. The feed's last line is "//" followed by the Base64
/// RSA signature (SHA-256, PKCS#1 v1.5) of the UTF-8 bytes of all the text before that line's
/// line break; JSON readers that skip comments read the feed as if the line were not there.
/// </summary>
public static class VelopackSignatureHelper
{
    private const string SignaturePrefix = "//";

    /// <summary>
    /// True only when the text ends in a signature line that one of the keys verifies.
    /// </summary>
    public static bool VerifySignature(ReadOnlySpan<char> text, RSA[] publicKeys)
    {
        var trimmed = text.TrimEnd();
        var lineBreak = trimmed.LastIndexOf('\n');
        if (lineBreak < 0)
            return false;

        var signatureLine = trimmed[(lineBreak + 1)..].Trim();
        if (!signatureLine.StartsWith(SignaturePrefix, StringComparison.Ordinal))
            return false;

        var signature = new byte[signatureLine.Length];
        if (!Convert.TryFromBase64Chars(signatureLine[SignaturePrefix.Length..], signature, out var length))
            return false;

        var data = Encoding.UTF8.GetBytes(trimmed[..lineBreak].ToString());
        foreach (var key in publicKeys)
        {
            if (key.VerifyData(data, signature.AsSpan(0, length), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
                return true;
        }

        return false;
    }
}
