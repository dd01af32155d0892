using System;

namespace LicenseManager.Server.Models;

/// <summary>
/// 浮动租约记录:服务端权威的席位账本。
/// - ProductId/HardwareId 构成"一台机器占一个席位"的幂等键
/// - Token 由服务端生成、并通过 /leases/checkout 下发给客户端持久化
/// - 持久化(SQLite 或 Redis)存这份记录,重启能复活
/// </summary>
public sealed class LeaseRecord
{
    /// <summary>
    /// This is an empty string until it is assigned. The Redis key layout uses the token, product
    /// and hardware values directly in key names.
    /// </summary>
    public string LeaseToken { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
