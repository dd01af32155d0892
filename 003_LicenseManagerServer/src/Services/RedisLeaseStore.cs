/*
 * Keeps floating leases in Redis under three kinds of key: a JSON payload per token, a machine key
 * holding its token, and a per-product set of tokens that serves as the seat count. Checkout,
 * heartbeat and release each run as one Lua script, so each one's reads and writes on those keys
 * happen as a unit. TryCheckout builds a candidate lease with a fresh token. The script either
 * takes it, answers with the machine's existing token, or refuses when seats are full. Upsert and
 * LoadActive use separate plain commands instead, and expiry is left to key TTLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LicenseManager.Server.Models;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace LicenseManager.Server.Services;

/// <summary>
/// 多实例安全的 Redis 租约存储。关键不变量:
///   席位计数强一致 —— 签出的席位判定在 Redis 脚本里做到"判定+写入"原子,
///   任意个实例并发签出,都不可能超卖。
///
/// Redis 键布局(全部带 PX TTL 毫秒,Redis 自动回收过期租约):
///   lm:floating:lease:{token}         → 租约 JSON(按 token 反查/心跳/释放)
///   lm:floating:hw:{product}:{hw}     → token(同一机器幂等键,值即 token)
///   lm:floating:seats:{product}       → 活跃 token 集合(席位计数)
///
/// 引入原因:SqliteLeaseStore + 进程内缓存在多实例下计数各自为政;
/// 它作为逃生口保留,生产多实例走本类。
/// 配置:FloatingLicensing:RedisConnectionString(StackExchange.Redis 连接串,
/// 例如 "redis:6379,abortConnect=false")。
/// </summary>
public sealed class RedisLeaseStore : IAtomicLeaseStore, IDisposable
{
    /// <summary>
    /// The scripts rebuild lease, machine and seat keys from literal copies of these prefixes, so
    /// any change here must also be made in the Lua text.
    /// </summary>
    private const string LeasePrefix = "lm:floating:lease:";
    private const string HwPrefix = "lm:floating:hw:";
    private const string SeatsPrefix = "lm:floating:seats:";

    /// <summary>
    /// Web defaults write camelCase names, which the scripts read back as lease.expiresAt,
    /// lease.productId, lease.hardwareId and lease.leaseToken; other casing would break those
    /// lookups.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    // 签出原子脚本(EVAL,单脚本在 Redis 单线程里串行执行 → 判定+写入不可分割)。
    // 逻辑与 LeaseService.Checkout 的单机路径一致:
    //   1. 同机已有活跃租约(幂等键 PEXPIRE 仍在)→ 沿用 token、延长 TTL
    //   2. 先惰性清理陈旧成员(lease 键已过期被回收但成员残留),再判 SCARD < maxSeats
    //   3. 写入 lease / hw / 成员,带 PX(ms)TTL
    //   失败哨兵返回 false(nil),由 C# 侧 ScriptEvaluate 转成 SeatsExhausted。
    private const string CheckoutScript =
        @"local hwkey = KEYS[1]
local seatkey = KEYS[2]
local token = ARGV[1]
local json = ARGV[2]
local ttlMs = tonumber(ARGV[3])
local maxSeats = tonumber(ARGV[4])
local newExpiresAt = ARGV[5]

local existing = redis.call('GET', hwkey)
if existing then
    local oldKey = 'lm:floating:lease:' .. existing
    local oldJson = redis.call('GET', oldKey)
    if oldJson then
        local lease = cjson.decode(oldJson)
        lease.expiresAt = newExpiresAt
        redis.call('SET', oldKey, cjson.encode(lease), 'PX', ttlMs)
        redis.call('PEXPIRE', hwkey, ttlMs)
        redis.call('SADD', seatkey, existing)
        return existing
    else
        redis.call('DEL', hwkey)
    end
end

-- 惰性清理:剔除 lease 键已被 TTL 回收的陈旧成员
local members = redis.call('SMEMBERS', seatkey)
for _, m in ipairs(members) do
    if redis.call('EXISTS', 'lm:floating:lease:' .. m) == 0 then
        redis.call('SREM', seatkey, m)
    end
end

if redis.call('SCARD', seatkey) >= maxSeats then
    return false
end

redis.call('SET', 'lm:floating:lease:' .. token, json, 'PX', ttlMs)
redis.call('SET', hwkey, token, 'PX', ttlMs)
redis.call('SADD', seatkey, token)
return token";

    // 心跳原子脚本:读出租约 JSON + 改 expiresAt + 重定 TTL 一气呵成,返回最新 JSON;
    // 租约不存在返回哨兵失败。
    private const string HeartbeatScript =
        @"local leasekey = KEYS[1]
local json = redis.call('GET', leasekey)
if not json then
    return false
end
local lease = cjson.decode(json)
lease.expiresAt = ARGV[1]
redis.call('SET', leasekey, cjson.encode(lease), 'PX', tonumber(ARGV[2]))
local hwkey = 'lm:floating:hw:' .. lease.productId .. ':' .. lease.hardwareId
redis.call('PEXPIRE', hwkey, tonumber(ARGV[2]))
return cjson.encode(lease)";

    // 释放原子脚本:删三处相关键。
    private const string ReleaseScript =
        @"local leasekey = KEYS[1]
local json = redis.call('GET', leasekey)
if not json then
    return 0
end
local lease = cjson.decode(json)
redis.call('DEL', leasekey)
redis.call('DEL', 'lm:floating:hw:' .. lease.productId .. ':' .. lease.hardwareId)
redis.call('SREM', 'lm:floating:seats:' .. lease.productId, lease.leaseToken)
return 1";

    private readonly ConnectionMultiplexer _redis;
    private readonly IDatabase _db;
    private readonly ILogger<RedisLeaseStore>? _logger;

    /// <summary>
    /// A blank connection string throws before any connection is tried. The one multiplexer made
    /// here serves every call until Dispose.
    /// </summary>
    public RedisLeaseStore(string connectionString, ILogger<RedisLeaseStore>? logger = null)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("RedisConnectionString 不能为空", nameof(connectionString));
        }

        _logger = logger;
        _redis = ConnectionMultiplexer.Connect(connectionString);
        _db = _redis.GetDatabase();
        _logger?.LogInformation("RedisLeaseStore connected (atomic multi-instance mode enabled)");
    }

    public bool IsPersistent => true;

    public (LeaseOperationStatus Status, LeaseRecord? Lease) TryCheckout(
        string productId, string hardwareId, int durationSeconds, int maxSeats)
    {
        // The candidate lease is built before the script runs so that its token and JSON can be
        // passed in. It is stored only if the script finds no live lease for this machine and a
        // free seat.
        var now = DateTimeOffset.UtcNow;
        var lease = new LeaseRecord
        {
            LeaseToken = Guid.NewGuid().ToString("N"),
            ProductId = productId,
            HardwareId = hardwareId,
            IssuedAt = now,
            ExpiresAt = now.AddSeconds(durationSeconds)
        };

        // The script first checks the machine key. If its lease payload still exists, that lease
        // gets the new expiry and TTL and its token comes back; a machine key whose payload is
        // gone is deleted. It then drops set members whose payload key has expired and refuses if
        // the count is still at maxSeats. Example: maxSeats 3 and a set of 3 tokens with one
        // payload expired, so that member is removed, the count becomes 2 and the new lease is
        // written. Seconds become milliseconds as a long so that large durations do not overflow
        // int.
        var result = _db.ScriptEvaluate(
            CheckoutScript,
            new RedisKey[] { HwKey(productId, hardwareId), SeatsKey(productId) },
            new RedisValue[]
            {
                lease.LeaseToken,
                JsonSerializer.Serialize(lease, JsonOptions),
                durationSeconds * 1000L,
                maxSeats,
                lease.ExpiresAt.ToString("O")
            });

        // Lua false comes back as a Redis nil, which is how this method learns that seats are
        // full.
        if (result.IsNull)
        {
            return (LeaseOperationStatus.SeatsExhausted, null);
        }

        // A token other than the candidate means the same machine already held a lease, so the
        // stored payload is read back; it keeps its original token and IssuedAt.
        var finalToken = (string)result!;
        if (finalToken == lease.LeaseToken)
        {
            return (LeaseOperationStatus.Ok, lease);
        }

        // 同机幂等归并:取脚本里仍存活的真实租约 JSON
        var json = _db.StringGet(LeaseKey(finalToken));
        // NotFound here means the payload key was gone when this second read ran after the script.
        if (json.IsNull)
        {
            return (LeaseOperationStatus.NotFound, null);
        }

        return (LeaseOperationStatus.Ok, Deserialize((string)json!));
    }

    public (LeaseOperationStatus Status, LeaseRecord? Lease) TryHeartbeat(
        string leaseToken, int durationSeconds)
    {
        // The new expiry is passed in twice: as an ISO 8601 string for the payload and as a
        // millisecond TTL for the lease and machine keys. The seat set is not touched.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(durationSeconds);
        var result = _db.ScriptEvaluate(
            HeartbeatScript,
            new RedisKey[] { LeaseKey(leaseToken) },
            new RedisValue[] { expiresAt.ToString("O"), durationSeconds * 1000L });

        if (result.IsNull)
        {
            return (LeaseOperationStatus.NotFound, null);
        }

        return (LeaseOperationStatus.Ok, Deserialize((string)result!));
    }

    /// <summary>
    /// Only the first endpoint is scanned, in SCAN pages of 500, and each payload is re-checked
    /// against now by its ExpiresAt. A payload found expired has only its payload key deleted,
    /// leaving the machine key to its TTL and the set member to the checkout purge.
    /// </summary>
    public IReadOnlyList<LeaseRecord> LoadActive(DateTimeOffset now)
    {
        var list = new List<LeaseRecord>();
        var endpoints = _redis.GetEndPoints();
        if (endpoints.Length == 0)
        {
            return list;
        }

        // 启动预热:遍历全部租约载荷键(SCAN)
        var server = _redis.GetServer(endpoints[0]);
        foreach (var key in server.Keys(pattern: LeasePrefix + "*", pageSize: 500))
        {
            var value = _db.StringGet(key);
            if (!value.HasValue)
            {
                continue;
            }
            var lease = Deserialize((string)value!);
            // PX 与 ExpiresAt 存在舍入差,以 ExpiresAt 为准再筛一次
            if (lease.ExpiresAt > now)
            {
                list.Add(lease);
            }
            else
            {
                _db.KeyDelete(key);
            }
        }

        return list;
    }

    /// <summary>
    /// The TTL is the time left until ExpiresAt: a lease expiring in 90 s gets 90 s on both its
    /// payload key and its machine key, while one already past is released instead. These are three
    /// separate writes, and the seat set gets no TTL.
    /// </summary>
    public void Upsert(LeaseRecord lease)
    {
        var remaining = lease.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            Delete(lease.LeaseToken);
            return;
        }

        var json = JsonSerializer.Serialize(lease, JsonOptions);
        _db.StringSet(LeaseKey(lease.LeaseToken), json, remaining);
        _db.StringSet(HwKey(lease.ProductId, lease.HardwareId), lease.LeaseToken, remaining);
        _db.SetAdd(SeatsKey(lease.ProductId), lease.LeaseToken);
    }

    /// <summary>
    /// Runs the release script; for an unknown token the script returns 0 and nothing is deleted.
    /// </summary>
    public void Delete(string leaseToken)
    {
        _db.ScriptEvaluate(
            ReleaseScript,
            new RedisKey[] { LeaseKey(leaseToken) },
            null);
    }

    /// <summary>
    /// Always returns 0, since expired payload and machine keys vanish through their own TTLs.
    /// </summary>
    public int DeleteExpired(DateTimeOffset now)
    {
        // 过期由 Redis PX TTL 自动回收,无需手工清理
        return 0;
    }

    public void Dispose()
    {
        _redis.Dispose();
    }

    private static RedisKey LeaseKey(string token) => LeasePrefix + token;

    private static RedisKey HwKey(string productId, string hardwareId) =>
        HwPrefix + productId + ":" + hardwareId;

    private static RedisKey SeatsKey(string productId) => SeatsPrefix + productId;

    /// <summary>
    /// A payload of JSON null deserializes to null and is turned into InvalidDataException.
    /// </summary>
    private static LeaseRecord Deserialize(string json)
    {
        return JsonSerializer.Deserialize<LeaseRecord>(json, JsonOptions)
               ?? throw new InvalidDataException("无法反序列化租约记录");
    }
}
