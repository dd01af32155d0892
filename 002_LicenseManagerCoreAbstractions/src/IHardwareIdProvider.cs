/*
 * Declares reading this machine's hardware identifier and combining component strings into one
 * normalized identifier.
 */
namespace LicenseManager.Core.Abstractions;

public interface IHardwareIdProvider
{
    string GetHardwareId();
    string Normalize(params string[] components);
}
