/*
 * Exception for reaching an activation limit, carrying only a message.
 */
namespace LicenseManager.Core.Exceptions;

public sealed class ActivationLimitReachedException : LicenseException
{
    public ActivationLimitReachedException(string message) : base(message) { }
}
