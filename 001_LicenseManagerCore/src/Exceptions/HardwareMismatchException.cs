/*
 * Exception for a hardware mismatch, carrying only a caller-supplied message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class HardwareMismatchException : LicenseException
{
    public HardwareMismatchException(string message) : base(message) { }
}
