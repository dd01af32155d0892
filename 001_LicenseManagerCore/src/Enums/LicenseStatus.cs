/*
 * Lists license states; NotActivated is the zero value, so an unset Status reads as NotActivated.
 */
namespace LicenseManager.Core.Enums;

public enum LicenseStatus
{
    NotActivated,
    Active,
    Inactive,
    Disabled,
    Suspended,
    Expired,
    Revoked
}
