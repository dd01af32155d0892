/*
 * Exception for a suspended license, carrying only a caller-supplied message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class LicenseSuspendedException : LicenseException
{
    public LicenseSuspendedException(string message) : base(message) { }
}
