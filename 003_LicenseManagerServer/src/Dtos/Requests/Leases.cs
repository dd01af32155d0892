namespace LicenseManager.Server.Dtos.Requests;

/// <summary>签出浮动席位请求:一台机器占用一个席位,同机幂等。</summary>
public sealed record CheckoutRequest(
    string ProductId,
    string HardwareId,
    int LeaseDurationSeconds = 1800);

/// <summary>心跳续约一个已签出的租约。</summary>
public sealed record HeartbeatRequest(
    string LeaseToken,
    int LeaseDurationSeconds = 1800);

/// <summary>释放租约,席位立即归还。</summary>
public sealed record ReleaseRequest(string LeaseToken);
