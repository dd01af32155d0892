using LicenseManager.Server.Models;

namespace LicenseManager.Server.Services;

/// <summary>
/// 内存版租约存储(非持久化;等同于浮动租约服务器早期版本的行为)。
/// 适用场景:单实例、重启时允许客户端重新申请租约(快速部署 / 集成测试)。
/// 不线程安全(由 LeaseService 的锁保证一致性)。
/// </summary>
public sealed class InMemoryLeaseStore : ILeaseStore
{
    /// <summary>
    /// Reporting false keeps LeaseService from warming its cache at startup, since there is nothing
    /// to reload.
    /// </summary>
    public bool IsPersistent => false;

    /// <summary>
    /// Always empty; the LeaseService dictionary is the only copy of lease state.
    /// </summary>
    public IReadOnlyList<LeaseRecord> LoadActive(DateTimeOffset now) => Array.Empty<LeaseRecord>();

    public void Upsert(LeaseRecord lease) { /* 内存版无需持久化 —— 由 LeaseService 的字典保存 */ }

    public void Delete(string leaseToken) { /* 内存版无需持久化 */ }

    public int DeleteExpired(DateTimeOffset now) => 0;

    public void Dispose() { }
}
