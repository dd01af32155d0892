/*
 * Turns hardware components into a lowercase SHA-256 hex id. Null and empty parts are dropped, and
 * the rest are trimmed, upper-cased and joined with '|', so " abc ", "" and "def" hash "ABC|DEF".
 * Matches compares such ids ignoring case.
 */
using System.Security.Cryptography;
using System.Text;

namespace LicenseManager.Core.Utils;

/// <summary>跨进程协议使用的规范化 + 哈希（稳定，可测）。</summary>
public static class HardwareIdNormalizer
{
    public static string Normalize(params string[] components)
    {
        var combined = string.Join('|', components.Where(c => !string.IsNullOrEmpty(c)).Select(c => c.Trim().ToUpperInvariant()));
        return SHA256Hex(combined);
    }

    public static bool Matches(string? storedHardwareId, params string[] currentComponents)
    {
        return string.Equals(storedHardwareId, Normalize(currentComponents), StringComparison.OrdinalIgnoreCase);
    }

    public static string SHA256Hex(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
