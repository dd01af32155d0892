namespace LicenseManager.Server.Services;

/// <summary>
/// 浮动许可服务器的运行时配置。绑定到 appsettings "FloatingLicensing" 段。
/// ApiKey 是管理端 API 的认证密钥：建议通过环境变量 FloatingLicensing__ApiKey 注入，不要写死在配置文件。
/// MaxSeats 为所有 product 的默认席位上限；ProductSeatLimits 可按 productId 单独覆盖。
/// MaxLeaseDurationSeconds 限制单个租约的最长生存期，防止客户端申请过长的租期。
/// StorageProvider 控制租约存储后端：sqlite（默认，持久化、crash 后仍有效）/ redis（多实例共享）/ memory（开发/测试）。
/// </summary>
public sealed class FloatingLicensingOptions
{
    public const string SectionName = "FloatingLicensing";

    public string? ApiKey { get; set; }
    /// <summary>
    /// Default cap for any productId not listed in ProductSeatLimits.
    /// </summary>
    public int MaxSeats { get; set; } = 10;
    /// <summary>
    /// Per-product override keyed by exact productId; ("cad", 3) caps "cad" at 3 while others use
    /// MaxSeats.
    /// </summary>
    public Dictionary<string, int> ProductSeatLimits { get; set; } = new();
    /// <summary>
    /// Upper bound for both checkout and heartbeat duration; 86400 seconds is one day.
    /// </summary>
    public int MaxLeaseDurationSeconds { get; set; } = 86400;
    /// <summary>
    /// How often LeaseSweeper runs, in seconds.
    /// </summary>
    public int SweepIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// 租约存储后端。
    /// "sqlite"（默认）：持久化到本机 SQLite 文件，服务器 crash / 重启后租约仍有效。
    /// "redis"：分布式共享存储，需配置 RedisConnectionString。
    /// "memory"：内存存储，仅供测试；重启后租约全部丢失。
    /// </summary>
    public string StorageProvider { get; set; } = "sqlite";

    /// <summary>sqlite 数据库文件路径（相对于进程工作目录）。容器化部署时应挂载为持久卷。</summary>
    public string StoragePath { get; set; } = "data/floating-leases.db";

    /// <summary>StorageProvider = "redis" 时必填，示例：localhost:6379 或 host:6379,password=...,abortConnect=false</summary>
    public string? RedisConnectionString { get; set; }
}
