namespace LicenseManager.Server.Services;

public interface ILeaseStore : IDisposable
{
    bool IsPersistent { get; }

    /// <summary>
    /// The current time is passed in so the store decides expiry against the caller's clock.
    /// </summary>
    IReadOnlyList<LicenseManager.Server.Models.LeaseRecord> LoadActive(DateTimeOffset now);

    void Upsert(LicenseManager.Server.Models.LeaseRecord lease);

    void Delete(string leaseToken);

    int DeleteExpired(DateTimeOffset now);
}
