/*
 * Keeps licenses in a dictionary keyed case-insensitively by license key, guarded by one lock.
 * Reads return the result of Clone() instead of the stored object. A save checks the caller's
 * RowVersion against the stored one, then assigns a new version from a per-store counter.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Exceptions;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Stores;

/// <summary>进程内存存储（测试/默认），以快照本身的 RowVersion 做乐观并发。</summary>
public sealed class InMemoryLicenseStore : ILicenseStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, License> _db = new(StringComparer.OrdinalIgnoreCase);
    private ulong _version;

    public Task<License?> FindByKeyAsync(string key, CancellationToken ct = default)
    {
        lock (_gate)
        {
            _db.TryGetValue(key, out var found);
            return Task.FromResult(found?.Clone());
        }
    }

    public Task SaveAsync(License license, CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_db.TryGetValue(license.LicenseKey, out var existing))
            {
                // A license not yet stored is accepted whatever its RowVersion; a stored one must
                // carry the RowVersion it was read with.
                if (!VersionEquals(existing.RowVersion, license.RowVersion))
                {
                    throw new LicenseConcurrencyException($"License '{license.LicenseKey}' was modified concurrently; re-read and retry.");
                }
            }

            // The caller's instance receives the new RowVersion, so it can be saved again without
            // re-reading.
            license.RowVersion = BitConverter.GetBytes(++_version);
            _db[license.LicenseKey] = license.Clone();
        }

        return Task.CompletedTask;
    }

    public Task DeleteAsync(string licenseKey, CancellationToken ct = default)
    {
        lock (_gate)
        {
            _db.Remove(licenseKey);
        }

        return Task.CompletedTask;
    }

    private static bool VersionEquals(byte[]? a, byte[]? b)
    {
        if (a is null || b is null)
        {
            // Two nulls match; a null against a value does not.
            return a is null && b is null;
        }

        return a.AsSpan().SequenceEqual(b);
    }
}
