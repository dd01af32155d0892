/*
 * Exception for a license signature problem, carrying only a caller-supplied message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class LicenseSignatureException : LicenseException
{
    public LicenseSignatureException(string message) : base(message) { }
}
