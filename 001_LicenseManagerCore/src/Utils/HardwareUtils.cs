/*
 * Builds a machine id by hashing the CPU, motherboard and MAC components. The first two return
 * empty strings and empty parts are dropped, so the hashed text is the MAC address alone.
 */
using LicenseManager.Core.Abstractions;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace LicenseManager.Core.Utils;

public sealed class HardwareUtils : IHardwareIdProvider
{
    public string GetHardwareId()
    {
        var components = new[]
        {
            GetCpuId(),
            GetMotherboardId(),
            GetMacAddress()
        };

        return Normalize(components);
    }

    public string Normalize(params string[] components)
    {
        // Joins the parts as given, without the trimming and upper-casing that
        // HardwareIdNormalizer applies.
        var combined = string.Join('|', components.Where(c => !string.IsNullOrEmpty(c)));
        return SHA256Hex(combined);
    }

    public static string GetCpuId() => string.Empty;

    public static string GetMotherboardId() => string.Empty;

    public static string GetMacAddress()
    {
        try
        {
            // Takes the first interface that is up and not loopback, in the order the OS lists
            // them; if there is none, or any exception occurs, the result is an empty string.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
            return mac ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SHA256Hex(string input)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
