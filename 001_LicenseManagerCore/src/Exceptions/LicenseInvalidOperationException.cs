/*
 * Exception for an operation not allowed on a license, carrying only a message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class LicenseInvalidOperationException : LicenseException
{
    public LicenseInvalidOperationException(string message) : base(message) { }
}
