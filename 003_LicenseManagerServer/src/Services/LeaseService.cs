/*
 * Holds floating-license seat state and serves checkout, heartbeat, release and usage reports.
 * When the store implements IAtomicLeaseStore, each call goes straight to that store and the local
 * dictionary stays empty. Otherwise a dictionary guarded by a single lock is the working copy, and
 * each change is written through to the store. Expired leases are dropped lazily, inside the lock,
 * before counting or listing. The constructor preloads unexpired leases from a persistent store so
 * that seats taken before a restart still count.
 */
using System.Collections.Concurrent;
using LicenseManager.Server.Models;
using Microsoft.Extensions.Logging;

namespace LicenseManager.Server.Services;

/// <summary>
/// 浮动租约服务器的核心状态：管理所有产品下的活动席位（副本数）。
///
/// 存储后端通过 <see cref="ILeaseStore"/> 抽象：
/// 1. sqlite（默认）：租约持久化到本机文件，重启后仍然有效；内存仅作为缓存层。
/// 2. redis：分布式共享存储，支持多实例服务器共享席位状态。
/// 3. memory（空）：无存储层；重启后全部租约丢失。
/// </summary>
public sealed class LeaseService
{
    public const string DefaultProductId = "default";
    private readonly FloatingLicensingOptions _options;
    /// <summary>
    /// May be null when the service is constructed directly. Every write uses a null-conditional
    /// call, so the dictionary alone then holds all state.
    /// </summary>
    private readonly ILeaseStore? _store;
    private readonly object _sync = new();
    // 内存缓存层；持久化版本下由 _store 对齐，启动时从 _store 预热
    private readonly Dictionary<string, LeaseRecord> _leases = new();

    public LeaseService(FloatingLicensingOptions options, ILogger<LeaseService>? logger = null,
        ILeaseStore? store = null)
    {
        _options = options;
        _store = store;

        // Only persistent stores are purged and loaded here. InMemoryLeaseStore reports false, and
        // its LoadActive would return nothing anyway.
        if (store != null && store.IsPersistent)
        {
            // 启动时预热：从持久化存储中清除已过期租约，加载仍然有效的租约到内存缓存
            var now = DateTimeOffset.UtcNow;
            store.DeleteExpired(now);
            // 只有单机存储(SQLite/Memory/...)需要本地内存缓存。
            // 原子化存储(如 RedisLeaseStore)每次调用都直接问远端实时状态,预热多余且会产生用不到的内存。
            if (store is not IAtomicLeaseStore)
            {
                foreach (var lease in store.LoadActive(now))
                    _leases[lease.LeaseToken] = lease;
            }
            logger?.LogInformation(
                "LeaseService started with persistent lease store (max seats {MaxSeats}); leases survive restarts.",
                options.MaxSeats);
        }
        else
        {
            logger?.LogInformation(
                "LeaseService started with in-process lease store (max seats {MaxSeats}); all leases are lost on restart and clients must re-checkout.",
                options.MaxSeats);
        }
    }

    /// <summary>
    /// 向 default 产品申请一个租约（便捷重载）。
    /// 同一客户端已有租约时，刷新其过期时间后返回同一租约。
    /// </summary>
    public (LeaseOperationStatus Status, LeaseRecord? Lease) Checkout(string hardwareId, int durationSeconds)
        => Checkout(DefaultProductId, hardwareId, durationSeconds);

    /// <summary>
    /// 向指定产品申请一个租约。
    /// 同一客户端已有租约时，刷新其过期时间后返回同一租约。
    /// </summary>
    public (LeaseOperationStatus Status, LeaseRecord? Lease) Checkout(
        string productId, string hardwareId, int durationSeconds)
    {
        // Validation runs before any lock or store access. Duration must fall in
        // 1..MaxLeaseDurationSeconds; with the default 86400, a request for 86401 returns Invalid.
        if (string.IsNullOrWhiteSpace(productId))
            return (LeaseOperationStatus.Invalid, null);
        if (string.IsNullOrWhiteSpace(hardwareId))
            return (LeaseOperationStatus.Invalid, null);
        if (durationSeconds <= 0 || durationSeconds > _options.MaxLeaseDurationSeconds)
            return (LeaseOperationStatus.Invalid, null);

        // 原子化存储路径：所有状态存在远端（如 Redis），每次调用都直接问远端实时状态。
        // 解决多实例间的状态共享问题，保证席位上限在任何时刻都精确满足。
        if (_store is IAtomicLeaseStore atomicStore)
            return atomicStore.TryCheckout(productId, hardwareId, durationSeconds, GetMaxSeats(productId));

        // 单机存储路径：内存缓存层 + 加锁
        lock (_sync)
        {
            // Sweeping first frees seats held by expired leases. An expired lease of the same
            // client is therefore removed rather than refreshed below.
            SweepExpiredNoLock();

            // The same product and hardware id reuse the existing lease and token. The seat count
            // does not change, so a returning client never needs a free seat.
            var existing = _leases.Values.FirstOrDefault(
                l => l.ProductId == productId && l.HardwareId == hardwareId);
            if (existing != null)
            {
                // 已有租约：刷新过期时间（支持客户端在宽限期间快速重新打开应用恢复席位）
                existing.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(durationSeconds);
                _store?.Upsert(existing);
                return (LeaseOperationStatus.Ok, existing);
            }

            // 新租约：检查席位上限
            if (CountActiveNoLock(productId) >= GetMaxSeats(productId))
                return (LeaseOperationStatus.SeatsExhausted, null);

            // A single timestamp feeds both fields, so a 300-second request gives ExpiresAt
            // exactly 300 s after IssuedAt.
            var now = DateTimeOffset.UtcNow;
            // The token is a GUID in "N" format: 32 hex digits without hyphens.
            var lease = new LeaseRecord
            {
                LeaseToken = Guid.NewGuid().ToString("N"),
                ProductId = productId,
                HardwareId = hardwareId,
                IssuedAt = now,
                ExpiresAt = now.AddSeconds(durationSeconds),
            };
            _leases[lease.LeaseToken] = lease;
            _store?.Upsert(lease);
            return (LeaseOperationStatus.Ok, lease);
        }
    }

    /// <summary>续约：延长指定租约的过期时间；租约不存在或已过期则返回对应状态。</summary>
    public (LeaseOperationStatus Status, LeaseRecord? Lease) Heartbeat(string leaseToken, int durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(leaseToken))
            return (LeaseOperationStatus.Invalid, null);
        if (durationSeconds <= 0 || durationSeconds > _options.MaxLeaseDurationSeconds)
            return (LeaseOperationStatus.Invalid, null);

        // 原子化存储路径：所有状态存在Redis，每次调用都直接问Redis实时状态
        if (_store is IAtomicLeaseStore atomicStore)
            return atomicStore.TryHeartbeat(leaseToken, durationSeconds);

        // 单机存储路径：内存缓存层 + 加锁
        lock (_sync)
        {
            // Heartbeat does not sweep first. A token already removed by an earlier sweep reports
            // NotFound, and only a stale entry still in the cache reports Expired.
            if (!_leases.TryGetValue(leaseToken, out var lease))
                return (LeaseOperationStatus.NotFound, null);
            // The boundary counts as expired: ExpiresAt equal to now is treated as Expired,
            // matching the sweep's <= test.
            if (lease.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _leases.Remove(leaseToken);
                _store?.Delete(leaseToken);
                return (LeaseOperationStatus.Expired, null);
            }
            // The new expiry is counted from now, not from the old expiry. A 300-second heartbeat
            // on a lease with 10 s left yields 300 s, not 310.
            lease.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(durationSeconds);
            _store?.Upsert(lease);
            return (LeaseOperationStatus.Ok, lease);
        }
    }

    /// <summary>释放租约：立即回收席位（客户端正常退出时调用）。不存在的令牌视为幂等成功。</summary>
    public LeaseOperationStatus Release(string leaseToken)
    {
        if (string.IsNullOrWhiteSpace(leaseToken))
            return LeaseOperationStatus.Invalid;

        // 原子化存储路径：直接问Redis实时状态，Delete本身就是原子操作
        if (_store is IAtomicLeaseStore)
        {
            // The atomic path returns Ok whether or not the token existed.
            _store.Delete(leaseToken);
            return LeaseOperationStatus.Ok;
        }

        // 单机存储路径：内存缓存层 + 加锁
        lock (_sync)
        {
            // The store is touched only for a cached token. An unknown token still returns Ok, so
            // a repeated release is harmless.
            if (_leases.Remove(leaseToken))
                _store?.Delete(leaseToken);
            return LeaseOperationStatus.Ok;
        }
    }

    /// <summary>当前活动租约总数（所有产品，管理端使用）。</summary>
    public int ActiveCount
    {
        get
        {
            // The atomic count is the length of the store's full active list.
            if (_store is IAtomicLeaseStore atomicStore)
                return atomicStore.LoadActive(DateTimeOffset.UtcNow).Count;
            lock (_sync)
            {
                // Sweeping before counting excludes leases that expired since the last operation.
                SweepExpiredNoLock();
                return _leases.Count;
            }
        }
    }

    /// <summary>所有产品的默认席位上限。</summary>
    public int MaxSeats => _options.MaxSeats;

    /// <summary>指定产品的席位上限（若该产品有专属上限则返回之，否则返回默认值）。</summary>
    public int GetMaxSeats(string productId) =>
        _options.ProductSeatLimits.TryGetValue(productId, out var limit) ? limit : _options.MaxSeats;

    /// <summary>
    /// The local path returns a new list sorted soonest-expiring first, so callers can enumerate it
    /// outside the lock. The records in it are the cached instances. The atomic path returns the
    /// store's list in the store's order.
    /// </summary>
    public IReadOnlyList<LeaseRecord> ListActive()
    {
        if (_store is IAtomicLeaseStore atomicStore)
            return atomicStore.LoadActive(DateTimeOffset.UtcNow);
        lock (_sync)
        {
            SweepExpiredNoLock();
            return _leases.Values.OrderBy(l => l.ExpiresAt).ToList();
        }
    }

    /// <summary>
    /// 返回所有产品的席位使用情况 (productId, currentUsed, maxSeats)。
    /// 覆盖 ProductSeatLimits 中配置的产品和当前有活动租约的产品。
    /// </summary>
    public IReadOnlyList<(string ProductId, int CurrentUsed, int MaxSeats)> GetProductSeatUsage()
    {
        // The active list is read once, so the product set and the counts come from the same
        // snapshot. With limits {A:5} and two leases on B, the result is (A,0,5), (B,2,MaxSeats).
        var active = ListActive();
        var allProducts = _options.ProductSeatLimits.Keys
            .Concat(active.Select(l => l.ProductId))
            .Distinct();
        return allProducts
            .Select(p => (
                ProductId: p,
                CurrentUsed: active.Count(l => l.ProductId == p),
                MaxSeats: GetMaxSeats(p)))
            .OrderBy(t => t.ProductId)
            .ToList();
    }

    /// <summary>
    /// This counts every cached lease for the product, expired or not. Checkout sweeps first, so
    /// the result is accurate there.
    /// </summary>
    private int CountActiveNoLock(string productId) =>
        _leases.Values.Count(l => l.ProductId == productId);

    private void SweepExpiredNoLock()
    {
        var now = DateTimeOffset.UtcNow;
        // The keys are materialized first because a Dictionary cannot be modified while it is
        // being enumerated.
        var expired = _leases.Where(kv => kv.Value.ExpiresAt <= now).Select(kv => kv.Key).ToList();
        if (expired.Count == 0) return;
        foreach (var id in expired)
            _leases.Remove(id);
        // The store purge uses the same instant and runs only when the cache had expired entries.
        // A sweep that finds none leaves the store untouched.
        _store?.DeleteExpired(now);
    }
}
