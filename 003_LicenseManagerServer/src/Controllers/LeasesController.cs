/*
 * Exposes the lease service over HTTP. Checkout, heartbeat and release pass the request body
 * fields to the service and switch on the returned LeaseOperationStatus. Success returns a
 * projection of the lease, and every failure goes through Error as a ProblemDetails body carrying
 * a machine-readable code. GetStatus combines the active lease list with per-product seat usage.
 */
using LicenseManager.Server.Dtos.Requests;
using LicenseManager.Server.Models;
using LicenseManager.Server.Services;
using Microsoft.AspNetCore.Mvc;

namespace LicenseManager.Server.Controllers;

/// <summary>
/// Floating-license lease protocol (FlexNet-style):
/// checkout → [heartbeat]* → release, with automatic reclaim of expired leases.
/// </summary>
[ApiController]
[Route("v1/leases")]
[Produces("application/json")]
public sealed class LeasesController : ControllerBase
{
    private readonly LeaseService _leaseService;
    private readonly ILogger<LeasesController> _logger;

    public LeasesController(LeaseService leaseService, ILogger<LeasesController> logger)
    {
        _leaseService = leaseService;
        _logger = logger;
    }

    [HttpPost("checkout")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public IActionResult Checkout([FromBody] CheckoutRequest request)
    {
        var (status, lease) = _leaseService.Checkout(
            request.ProductId,
            request.HardwareId,
            request.LeaseDurationSeconds);

        // Only Ok and SeatsExhausted get dedicated responses; every other status falls through to
        // 400 INVALID_REQUEST. The Ok branch relies on the service returning a non-null lease with
        // Ok.
        return status switch
        {
            LeaseOperationStatus.Ok => Ok(new
            {
                leaseToken = lease!.LeaseToken,
                productId = lease.ProductId,
                hardwareId = lease.HardwareId,
                expiresAt = lease.ExpiresAt
            }),
            LeaseOperationStatus.SeatsExhausted => Error(
                "SEATS_EXHAUSTED",
                "Floating seats exhausted",
                $"All floating seats for product '{request.ProductId}' are in use. Release an existing lease or contact the administrator.",
                StatusCodes.Status409Conflict),
            _ => Error(
                "INVALID_REQUEST",
                "Invalid checkout request",
                "ProductId and HardwareId are required and LeaseDurationSeconds must be within the allowed range.",
                StatusCodes.Status400BadRequest)
        };
    }

    [HttpPost("heartbeat")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status410Gone)]
    public IActionResult Heartbeat([FromBody] HeartbeatRequest request)
    {
        var (status, lease) = _leaseService.Heartbeat(request.LeaseToken, request.LeaseDurationSeconds);

        // Ok, NotFound and Expired are mapped explicitly; anything else, including SeatsExhausted,
        // becomes 400 INVALID_REQUEST.
        return status switch
        {
            LeaseOperationStatus.Ok => Ok(new
            {
                leaseToken = lease!.LeaseToken,
                expiresAt = lease.ExpiresAt
            }),
            LeaseOperationStatus.NotFound => Error(
                "LEASE_NOT_FOUND",
                "Lease not found",
                "Unknown lease token. Perform a new checkout.",
                StatusCodes.Status404NotFound),
            LeaseOperationStatus.Expired => Error(
                "LEASE_EXPIRED",
                "Lease expired",
                "The lease has expired and was reclaimed. Perform a new checkout.",
                StatusCodes.Status410Gone),
            _ => Error(
                "INVALID_REQUEST",
                "Invalid heartbeat request",
                "LeaseToken is required and LeaseDurationSeconds must be within the allowed range.",
                StatusCodes.Status400BadRequest)
        };
    }

    [HttpPost("release")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public IActionResult Release([FromBody] ReleaseRequest request)
    {
        var status = _leaseService.Release(request.LeaseToken);

        // Only Invalid is reported as an error. Ok, NotFound and Expired all reach NoContent, so
        // releasing an unknown or already reclaimed token still returns 204.
        if (status == LeaseOperationStatus.Invalid)
        {
            return Error(
                "INVALID_REQUEST",
                "Invalid release request",
                "LeaseToken is required.",
                StatusCodes.Status400BadRequest);
        }

        return NoContent();
    }

    /// <summary>
    /// Builds the shared error body. The code is stored under the "error" extension key, which
    /// ASP.NET Core serializes as a top-level member. For example, Error("SEATS_EXHAUSTED", ...,
    /// 409) responds with status 409 and a body holding title, detail, status 409 and error
    /// "SEATS_EXHAUSTED".
    /// </summary>
    private ObjectResult Error(string errorCode, string title, string detail, int statusCode)
    {
        return StatusCode(statusCode, new ProblemDetails
        {
            Title = title,
            Detail = detail,
            Status = statusCode,
            Extensions = { ["error"] = errorCode }
        });
    }

    /// <summary>Операционный статус: активные лицензии и занятость мест по продуктам.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    public IActionResult GetStatus()
    {
        var active = _leaseService.ListActive();
        var usage = _leaseService.GetProductSeatUsage();

        // maxSeats is the service-wide value, and products carries each product's own limit and
        // current use. The lease projection leaves out leaseToken, so this listing does not reveal
        // the tokens that heartbeat and release accept.
        return Ok(new
        {
            maxSeats = _leaseService.MaxSeats,
            activeCount = active.Count,
            products = usage.Select(u => new { productId = u.ProductId, maxSeats = u.MaxSeats, used = u.CurrentUsed }),
            leases = active.Select(l => new
            {
                productId = l.ProductId,
                hardwareId = l.HardwareId,
                issuedAt = l.IssuedAt,
                expiresAt = l.ExpiresAt
            })
        });
    }
}
