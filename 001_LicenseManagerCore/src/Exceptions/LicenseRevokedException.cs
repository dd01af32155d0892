/*
 * Exception for a revoked license, carrying only a caller-supplied message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class LicenseRevokedException : LicenseException
{
    public LicenseRevokedException(string message) : base(message) { }
}
