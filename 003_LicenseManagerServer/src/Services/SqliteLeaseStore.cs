/*
 * Keeps leases in one SQLite table over a single connection that is opened in the constructor and
 * used until Dispose. Every public method, and Dispose, takes the same lock, so only one thread
 * uses the connection at a time. The constructor creates the directory, switches to WAL with a 5 s
 * busy timeout, creates the table and its expiry index, then deletes rows that have already
 * expired. Timestamps are stored as round-trip ISO 8601 text and compared as text in SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using LicenseManager.Server.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace LicenseManager.Server.Services;

/// <summary>
/// SQLite 实现的持久化租约存储。进程启动时一次性把租约从磁盘读入内存,
/// 之后每次 Upsert / Delete 同步落盘。
///
/// 设计取舍:
/// - 单文件 .db 而不是 LiteDB —— 现状一个进程独占一个文件即可,SQLite
///   文件天然支持跨进程共享(万一将来要多实例,改 connection string 即可)
/// - 不用 ORM,直接 SqliteCommand 写 SQL —— 表就 5 列、4 种操作,无需 EF 复杂度
/// - WAL 模式让读不阻塞写,client-server 模式下跨进程读也无锁
/// - 启动时清理过期行,LoadActive 时筛掉过期行,避免 Server 长跑后库无限膨胀
/// </summary>
public sealed class SqliteLeaseStore : ILeaseStore, IDisposable
{
    private readonly SqliteConnection _conn;
    private readonly ILogger<SqliteLeaseStore>? _logger;
    /// <summary>
    /// Shared by every method that touches _conn; the constructor's call to DeleteExpired also goes
    /// through it.
    /// </summary>
    private readonly object _sync = new object();

    // SQLite 不接受 DateTimeOffset 到 TEXT 时的自动转换会丢精度,统一用 ISO 8601
    // 'o' 往返格式存储,解析时 InvariantCulture 显式指定,避免不同语言环境下分隔符不一致
    private const string DateFormat = "O";

    public SqliteLeaseStore(string dbPath, ILogger<SqliteLeaseStore>? logger = null)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            throw new ArgumentException("dbPath 不能为空", nameof(dbPath));
        }

        _logger = logger;

        // 确保目录存在,否则 SqliteConnection 会把缺失目录直接当成"无法打开数据库"
        var fullPath = Path.GetFullPath(dbPath);
        // GetDirectoryName returns null for a root path, so directory creation is skipped in that
        // case.
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _conn = new SqliteConnection($"Data Source={fullPath}");
        _conn.Open();
        using (var cmd = _conn.CreateCommand())
        {
            // 5s busy_timeout 覆盖 Server 同进程多线程 + 将来若真要多进程共享的竞争写入;
            // WAL 让读完全不阻塞写,client-server 模式下 /leases 调用无需等写线程
            cmd.CommandText = @"
PRAGMA journal_mode = WAL;
PRAGMA busy_timeout = 5000;
CREATE TABLE IF NOT EXISTS leases (
    token       TEXT PRIMARY KEY,
    product_id  TEXT NOT NULL,
    hardware_id TEXT NOT NULL,
    issued_at   TEXT NOT NULL,
    expires_at  TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_leases_expires ON leases(expires_at);";
            cmd.ExecuteNonQuery();

            // 上次运行可能因崩溃留下过期行,启动时清一次,避免后续 LoadActive 全表扫
            var removed = DeleteExpired(DateTimeOffset.UtcNow);

            _logger?.LogInformation(
                "SqliteLeaseStore opened at {Path}; cleaned {Expired} expired lease rows from previous runs",
                fullPath,
                removed);
        }
    }

    public bool IsPersistent => true;

    public IReadOnlyList<LeaseRecord> LoadActive(DateTimeOffset now)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText =
                "SELECT token, product_id, hardware_id, issued_at, expires_at FROM leases WHERE expires_at > $now";
            // Rows are kept when expires_at sorts after now as text. That order follows time order
            // for values written with the same offset, such as both in UTC.
            cmd.Parameters.AddWithValue("$now", now.ToString(DateFormat, CultureInfo.InvariantCulture));

            var list = new List<LeaseRecord>();
            using var reader = cmd.ExecuteReader();
            // Each row is parsed back with the same format, so a row not written in round-trip
            // form would make ParseExact throw.
            while (reader.Read())
            {
                list.Add(new LeaseRecord
                {
                    LeaseToken = reader.GetString(0),
                    ProductId = reader.GetString(1),
                    HardwareId = reader.GetString(2),
                    IssuedAt = DateTimeOffset.ParseExact(reader.GetString(3), DateFormat, CultureInfo.InvariantCulture),
                    ExpiresAt = DateTimeOffset.ParseExact(reader.GetString(4), DateFormat, CultureInfo.InvariantCulture)
                });
            }
            return list;
        }
    }

    public void Upsert(LeaseRecord lease)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            // On a repeated token only expires_at changes: upserting token A again with a
            // different product id keeps the stored product, hardware and issued_at and takes only
            // the new expiry.
            cmd.CommandText = @"INSERT INTO leases (token, product_id, hardware_id, issued_at, expires_at)
VALUES ($token, $product, $hardware, $issued, $expires)
ON CONFLICT(token) DO UPDATE SET expires_at = excluded.expires_at;";
            cmd.Parameters.AddWithValue("$token", lease.LeaseToken);
            cmd.Parameters.AddWithValue("$product", lease.ProductId);
            cmd.Parameters.AddWithValue("$hardware", lease.HardwareId);
            cmd.Parameters.AddWithValue("$issued", lease.IssuedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$expires", lease.ExpiresAt.ToString(DateFormat, CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    public void Delete(string leaseToken)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            // An unknown token deletes zero rows and raises no error.
            cmd.CommandText = "DELETE FROM leases WHERE token = $token";
            cmd.Parameters.AddWithValue("$token", leaseToken);
            cmd.ExecuteNonQuery();
        }
    }

    public int DeleteExpired(DateTimeOffset now)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DELETE FROM leases WHERE expires_at <= $now";
            cmd.Parameters.AddWithValue("$now", now.ToString(DateFormat, CultureInfo.InvariantCulture));
            // Returns how many rows were removed; rows whose expires_at text equals now are
            // removed too.
            return cmd.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // ClearPool drops pooled handles for this connection string so that the database file
            // is not kept open after Dispose.
            SqliteConnection.ClearPool(_conn);
            _conn.Dispose();
        }
    }
}
