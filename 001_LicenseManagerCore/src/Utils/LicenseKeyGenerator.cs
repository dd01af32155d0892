/*
 * Builds keys from groups of characters separated by '-', drawn from cryptographic random bytes;
 * the default of 4 groups of 4 uses 16 bytes and yields 19 characters.
 */
using System.Security.Cryptography;

namespace LicenseManager.Core.Utils;

/// <summary>加密级许可证密钥生成器。</summary>
public static class LicenseKeyGenerator
{
    /// <summary>
    /// 32 symbols, without I, O, 0 and 1; 256 is a multiple of 32, so byte % 32 picks each symbol
    /// equally often.
    /// </summary>
    private static readonly char[] Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    public static string Generate(int groups = 4, int groupSize = 4)
    {
        if (groups <= 0) throw new ArgumentOutOfRangeException(nameof(groups));
        if (groupSize <= 0) throw new ArgumentOutOfRangeException(nameof(groupSize));

        var bytes = RandomNumberGenerator.GetBytes(groups * groupSize);
        var sb = new System.Text.StringBuilder(groups * (groupSize + 1));
        for (var g = 0; g < groups; g++)
        {
            if (g > 0) sb.Append('-');
            for (var i = 0; i < groupSize; i++)
            {
                sb.Append(Alphabet[bytes[g * groupSize + i] % Alphabet.Length]);
            }
        }

        return sb.ToString();
    }
}
