/*
 * Storage contract for lease records: load active leases as of a time, insert or update a lease,
 * delete one, and purge expired ones.
 */
using LicenseManager.Server.Models;

namespace LicenseManager.Server.Services;

public interface ILeaseStore : IDisposable
{
    bool IsPersistent { get; }

    IReadOnlyList<LeaseRecord> LoadActive(DateTimeOffset now);

    void Upsert(LeaseRecord lease);

    void Delete(string leaseToken);

    int DeleteExpired(DateTimeOffset now);
}
