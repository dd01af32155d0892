/*
 * Declares asynchronous lookup by key, saving and deleting of License records, each cancellable
 * through an optional token.
 */
using System.Threading;
using System.Threading.Tasks;
using LicenseManager.Core.Models;

namespace LicenseManager.Core.Abstractions;

public interface ILicenseStore
{
    Task<License?> FindByKeyAsync(string key, CancellationToken ct = default);
    Task SaveAsync(License license, CancellationToken ct = default);
    Task DeleteAsync(string licenseKey, CancellationToken ct = default);
}
