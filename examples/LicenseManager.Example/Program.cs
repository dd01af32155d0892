/*
 * Walks one licence through its life against the services AddLicenseManagerCore registers. A
 * node-locked licence for product cad is built and saved to the store, then activated on machine-a
 * and refused on machine-b. It is verified with the signed licence that activation returned and
 * checked for its export feature. The signing key is then rotated and the licence deactivated.
 * Each step prints its outcome, so the console shows both successes and a refusal code.
 */
using LicenseManager.Core;
using LicenseManager.Core.Abstractions;
using LicenseManager.Core.Abstractions.Models;
using LicenseManager.Core.Enums;
using LicenseManager.Core.Models;
using Microsoft.Extensions.DependencyInjection;

// Signing keys are kept in this file, so a later run validates what an earlier one signed.
var keyPath = args.Length > 0 ? args[0] : Path.Combine("data", "signing-keys.json");
using var services = new ServiceCollection()
    .AddLicenseManagerCore(o => o.SystemKeyPath = keyPath)
    .BuildServiceProvider();

var license = new LicenseBuilder()
    .WithProduct("cad")
    .WithType(LicenseType.NodeLocked)
    .ExpiresIn(TimeSpan.FromDays(365))
    .WithFeature(new Feature { Code = "export", Name = "Export", Type = FeatureType.Boolean, Value = true })
    .Build();
await services.GetRequiredService<ILicenseStore>().SaveAsync(license);
Console.WriteLine($"Licence {license.LicenseKey} saved");

var manager = services.GetRequiredService<ILicenseManager>();
// The first activation binds the node-locked licence to machine-a; KeyVersion is the version of
// the signing key that signed the returned licence.
var activated = await manager.ActivateAsync(new ActivationRequest(license.LicenseKey, "machine-a", "host-a", "linux", "1.0", "127.0.0.1"));
Console.WriteLine($"Activate on machine-a: {activated.Success}, key version {activated.SignedLicense?.KeyVersion}");

// Same key from another machine: the licence is already bound to machine-a, so Success is false
// and FailureCode names the refusal, a hardware mismatch in the tests.
var refused = await manager.ActivateAsync(new ActivationRequest(license.LicenseKey, "machine-b", "host-b", "linux", "1.0", "127.0.0.1"));
Console.WriteLine($"Activate on machine-b: {refused.Success} {refused.FailureCode}");

var verified = await manager.VerifyAsync(new VerificationRequest(license.LicenseKey, "machine-a", "1.0", SignedLicense: activated.SignedLicense));
Console.WriteLine($"Verify with the signed licence: {verified.Success} {verified.FailureCode}");

// IsFeatureEnabled reads features from a LicenseContext, so each stored Feature is copied into a
// FeatureValue. The last argument is left null; FeatureTests fills it with a past time to disable
// a feature.
var context = new LicenseContext(license.LicenseKey, license.ProductCode, "machine-a", DateTimeOffset.UtcNow, new Dictionary<string, object>())
{
    Features = license.Features.ToDictionary(f => f.Key, f => new FeatureValue(f.Value.Value, f.Value.IsConsumption,
        f.Value.MaxConsumption, f.Value.CurrentConsumption, f.Value.AllowUnlimited, null))
};
Console.WriteLine($"Feature 'export' enabled: {services.GetRequiredService<IFeatureManager>().IsFeatureEnabled(context, "export")}");

// After rotation, licences signed under the earlier version still validate, as
// LicenseGeneratorTests shows, so deactivation below works with a licence from before the
// rotation.
var version = await services.GetRequiredService<ILicenseGenerator>().RotateSystemKeyAsync(new RotationPolicy(TimeSpan.FromDays(30), false));
Console.WriteLine($"Signing key rotated to version {version}");

var deactivated = await manager.DeactivateAsync(new DeactivationRequest(license.LicenseKey, "machine-a"));
Console.WriteLine($"Deactivate on machine-a: {deactivated.Success} {deactivated.FailureCode}");
