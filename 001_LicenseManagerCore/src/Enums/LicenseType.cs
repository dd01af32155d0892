/*
 * Lists the licensing models a license can follow; NodeLocked is the zero default.
 */
namespace LicenseManager.Core.Enums;

public enum LicenseType
{
    NodeLocked,
    Concurrent,
    Consumption,
    Subscription,
    Perpetual,
    NamedUser,
    Bundle,
    Trial
}
