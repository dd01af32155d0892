/*
 * Outcome codes returned by lease operations; the controller maps each code to an HTTP status.
 */
namespace LicenseManager.Server.Services;

public enum LeaseOperationStatus
{
    Ok,
    SeatsExhausted,
    NotFound,
    Expired,
    Invalid
}
