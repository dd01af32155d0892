/*
 * Registers the licensing services on a service collection. Options are built and configured once,
 * here at registration. The key store, generator, feature manager and hardware-id provider are
 * singletons and the license manager is scoped. Each interface registration forwards to its
 * concrete registration.
 */
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Utils;
using LicenseManager.Core.Security;
using LicenseManager.Core.Stores;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LicenseManager.Core;

/// <summary>
/// Entry-point đăng ký license Manager Core (IServiceCollection extension).
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddLicenseManagerCore(this IServiceCollection services, Action<LicenseManagerCoreOptions>? configure = null)
    {
        var options = new LicenseManagerCoreOptions();
        configure?.Invoke(options);

        // The configured instance itself is registered, so every consumer resolves that one
        // object.
        services.AddSingleton(options);
        services.AddSingleton<SigningKeyStore>();
        services.AddSingleton<LicenseGenerator>();
        // Forwarding makes ILicenseGenerator and LicenseGenerator resolve to the same singleton
        // instance.
        services.AddSingleton<ILicenseGenerator>(sp => sp.GetRequiredService<LicenseGenerator>());
        services.AddScoped<LicenseManager>();
        services.AddScoped<ILicenseManager>(sp => sp.GetRequiredService<LicenseManager>());
        services.AddSingleton<FeatureManager>();
        services.AddSingleton<IFeatureManager>(sp => sp.GetRequiredService<FeatureManager>());
        services.AddSingleton<IHardwareIdProvider, HardwareUtils>();
        // The default store; a caller's own ILicenseStore registration stays in force.
        services.TryAddSingleton<ILicenseStore, InMemoryLicenseStore>();

        return services;
    }
}
