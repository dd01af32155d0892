/*
 * Periodically logs how many leases the lease service holds. A timer ticks at the configured sweep
 * interval. Each tick reads the service's active count and writes it at debug level. Any exception
 * from a tick is logged and the loop carries on, so a single failure does not stop the background
 * service.
 */
using LicenseManager.Server.Services;

namespace LicenseManager.Server.BackgroundServices;

public sealed class LeaseSweeper : BackgroundService
{
    private readonly LeaseService _leaseService;
    private readonly ILogger<LeaseSweeper> _logger;
    private readonly FloatingLicensingOptions _options;

    public LeaseSweeper(LeaseService leaseService, FloatingLicensingOptions options, ILogger<LeaseSweeper> logger)
    {
        _leaseService = leaseService;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The interval is never shorter than 5 seconds: a configured 2 becomes 5, while 30 stays
        // 30.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _options.SweepIntervalSeconds));
        using var timer = new PeriodicTimer(interval);

        // The loop runs until the stopping token is cancelled, which ends the pending wait.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                var active = _leaseService.ActiveCount;
                _logger.LogDebug("Lease sweep completed, {Count} active leases", active);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lease sweep failed");
            }
        }
    }
}
