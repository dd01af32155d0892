using LicenseManager.Server.Models;

namespace LicenseManager.Server.Services;

/// <summary>Атомарные операции пула мест плавающих лицензий.</summary>
public interface IAtomicLeaseStore : ILeaseStore
{
    (LeaseOperationStatus status, LeaseRecord? lease) TryCheckout(
        string productId,
        string hardwareId,
        int durationSeconds,
        int maxSeats);

    (LeaseOperationStatus status, LeaseRecord? lease) TryHeartbeat(string leaseToken, int durationSeconds);
}
