/*
 * Exception for an expired license, carrying only a caller-supplied message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class LicenseExpiredException : LicenseException
{
    public LicenseExpiredException(string message) : base(message) { }
}
