/*
 * Gates requests on a shared key read from FloatingLicensingOptions. Paths under /health,
 * /healthz, /swagger and /openapi pass straight to the next delegate. An unset server key yields
 * 503, a header that does not match yields 401, and only a match continues down the pipeline. Each
 * rejection writes a JSON body with a code and a message, then stops.
 */
using System;
using System.Threading.Tasks;
using LicenseManager.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LicenseManager.Server.Middleware;

/// <summary>
/// 浮动租约端点 API Key 门禁 —— 服务端安全。
/// 此前 /api/v1/leases/checkout 等端点完全匿名,ProductId 可枚举、
/// HardwareId 纯客户端生成,任何人可刷爆水位 / 挤掉合法用户。
///
/// 策略:
/// - 免认证路径:/health、/healthz、/swagger、/openapi(探针与文档)
/// - FloatingLicensing:ApiKey 为空 → 503(运维义务:显式配置才对外暴露)
/// - X-Api-Key 缺失或不匹配 → 401
///
/// 威胁模型边界(务必知悉):
/// API Key 验证的是"部署合法性",而非"终端用户身份"。
/// 桌面软件的 key 随程序内嵌后可被反编译抽出,
/// 网络侧抓包同样可见 —— 仅能拦住匿名滥用与跨部署调用,拦不住逆向拿 key
/// 后自建客户端。
///
/// 注意:此中间件为临时补丁,给现有未鉴权调用方(GUI / 已集成项目)留一次
/// 主版本升级时点。
/// </summary>
public sealed class ApiKeyMiddleware
{
    // 客户端合法请求格式:
    //   X-Api-Key: <FloatingLicensing:ApiKey>
    private const string HeaderName = "X-Api-Key";

    private readonly RequestDelegate _next;
    private readonly ILogger<ApiKeyMiddleware> _logger;

    public ApiKeyMiddleware(RequestDelegate next, ILogger<ApiKeyMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// The options arrive as an InvokeAsync parameter, so ASP.NET Core resolves them from the
    /// request's services on each call instead of once in the constructor.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, FloatingLicensingOptions options)
    {
        if (IsExempt(context.Request.Path))
        {
            await _next(context);
            return;
        }

        if (string.IsNullOrEmpty(options.ApiKey))
        {
            // 服务端未配置 key:默认拒绝,要求显式开启才允许调用 leases 端点
            _logger.LogWarning(
                "FloatingLicensing:ApiKey is not configured; rejecting request to {Path}",
                context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(new
            {
                code = "SERVER_NOT_CONFIGURED",
                message = "FloatingLicensing:ApiKey is not configured. " +
                          "Set it before exposing lease endpoints."
            });
            return;
        }

        // A missing header reads as an empty string, which can never equal the non-empty key
        // checked above. Several header values are joined by commas, so they fail the match too.
        var presented = context.Request.Headers[HeaderName].ToString();
        // Ordinal comparison is case-sensitive, so a key that differs only in letter case is
        // rejected.
        if (!string.Equals(presented, options.ApiKey, StringComparison.Ordinal))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new
            {
                code = "INVALID_API_KEY",
                message = "Missing or invalid X-Api-Key header."
            });
            return;
        }

        await _next(context);
    }

    private static bool IsExempt(PathString path)
    {
        // StartsWithSegments matches whole segments and ignores case: "/health/live" is exempt but
        // "/healthcheck" is not.
        return path.StartsWithSegments("/health")
               || path.StartsWithSegments("/healthz")
               || path.StartsWithSegments("/swagger")
               || path.StartsWithSegments("/openapi");
    }
}
