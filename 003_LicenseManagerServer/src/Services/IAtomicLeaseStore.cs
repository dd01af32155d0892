using LicenseManager.Server.Models;

namespace LicenseManager.Server.Services;

/// <summary>Атомарные операции пула мест плавающих лицензий.</summary>
public interface IAtomicLeaseStore : ILeaseStore
{
    (LeaseOperationStatus Status, LeaseRecord? Lease) TryCheckout(
        string productId,
        string hardwareId,
        int durationSeconds,
        int maxSeats);

    (LeaseOperationStatus Status, LeaseRecord? Lease) TryHeartbeat(string leaseToken, int durationSeconds);
}
