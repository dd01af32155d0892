/*
 * Builds and runs the license server's web host. It registers controllers, Swagger, the core
 * services and the bound options, then picks one lease store from configuration and wires the
 * lease service and a hosted sweeper around it. Requests pass through HTTPS redirection, then the
 * API key middleware, then controller routes, with a /healthz endpoint mapped beside them.
 */
using LicenseManager.Core;
using LicenseManager.Server.BackgroundServices;
using LicenseManager.Server.Middleware;
using LicenseManager.Server.Services;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;

namespace LicenseManager.Server;

public class Program
{
    private static void Main(string[] args)
    {
        // Console output is encoded as UTF-8, so non-ASCII log and error text is written without
        // loss.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var builder = WebApplication.CreateBuilder(args);

        // 注入服务
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "浮动许可证服务器 API", Version = "v1" });

            // XML 注释文件：.csproj 设置 GenerateDocumentationFile=true 后输出 LicenseManager.Server.xml
            var xmlFile = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}.xml";
            var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
            // The XML file is included only when it exists, so a build without documentation
            // output still starts.
            if (File.Exists(xmlPath))
                c.IncludeXmlComments(xmlPath);
        });

        builder.Services.AddLicenseManagerCore();
        builder.Services.Configure<FloatingLicensingOptions>(
            builder.Configuration.GetSection(FloatingLicensingOptions.SectionName));
        // The current options value is captured once, when this singleton is first resolved. Later
        // configuration reloads therefore never change the store choice or the seat limits used by
        // LeaseService.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptionsMonitor<FloatingLicensingOptions>>().CurrentValue);

        // 选租约存储后端（FloatingLicensing:StorageProvider）
        builder.Services.AddSingleton<ILeaseStore>(sp =>
        {
            var options = sp.GetRequiredService<FloatingLicensingOptions>();
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            // The provider name is lower-cased before matching, so "Redis" selects the Redis
            // store. Redis without a connection string, or any unknown name, throws when the store
            // is first resolved.
            return options.StorageProvider.ToLowerInvariant() switch
            {
                "sqlite" => new SqliteLeaseStore(options.StoragePath,
                    loggerFactory.CreateLogger<SqliteLeaseStore>()),
                "redis" => new RedisLeaseStore(
                    options.RedisConnectionString ?? throw new InvalidOperationException(
                        "FloatingLicensing:RedisConnectionString 未配置（StorageProvider = redis 时必填）"),
                    loggerFactory.CreateLogger<RedisLeaseStore>()),
                "memory" => new InMemoryLeaseStore(),
                _ => throw new InvalidOperationException(
                    $"未知的 FloatingLicensing:StorageProvider '{options.StorageProvider}'，可选值：sqlite / redis / memory"),
            };
        });

        // One LeaseService per process gets the store and options snapshot through its
        // constructor, so all requests share one lease cache and lock.
        builder.Services.AddSingleton<LeaseService>();
        builder.Services.AddHostedService<LeaseSweeper>();

        var app = builder.Build();

        // 中间件管道
        if (app.Environment.IsDevelopment())
        {
            // Swagger JSON and UI are served only in the Development environment.
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();
        // Registered before MapControllers, so the API key check runs ahead of the mapped
        // endpoints.
        app.UseMiddleware<ApiKeyMiddleware>();
        app.MapControllers();

        // 健康检查
        app.MapGet("/healthz", () => Results.Ok(new { status = "ok" }));

        app.Run();
    }
}
