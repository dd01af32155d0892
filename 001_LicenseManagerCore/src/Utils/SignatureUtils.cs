/*
 * Signs and verifies data with RSA, SHA-256 and PKCS#1 v1.5 padding, using keys in PKCS#1 form
 * such as SigningKey bytes. Also converts between bytes and unpadded base64url text.
 */
using System.Security.Cryptography;

namespace LicenseManager.Core.Utils;

/// <summary>RSA-SHA256（PKCS#1 v1.5）签名/验签工具，公私钥均为 PKCS#1 格式。</summary>
public static class SignatureUtils
{
    public static byte[] SignRsaSha256(byte[] privateKey, byte[] data)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPrivateKey(privateKey, out _);
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static bool VerifyRsaSha256(byte[] publicKey, byte[] data, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(publicKey, out _);
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static string ToBase64Url(byte[] data)
    {
        var s = Convert.ToBase64String(data);
        // Produces URL-safe text: padding is removed, '+' becomes '-' and '/' becomes '_'.
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: length 6 gets two '=', length 8 gets none.
        t = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
        return Convert.FromBase64String(t);
    }
}
