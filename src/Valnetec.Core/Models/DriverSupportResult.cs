/*
 * Immutable records for driver support: vendor links plus the device ID and INF name they concern,
 * with install and rollback always reported unavailable.
 */
namespace Valnetec.Core.Models;

public sealed record DriverSupportLink(
    string Vendor,
    string Title,
    string Url,
    string Detail);

public sealed record DriverSupportResult
{
    public IReadOnlyList<DriverSupportLink> Links { get; init; } =
        Array.Empty<DriverSupportLink>();

    public string Detail { get; init; } = "";

    public string DeviceId { get; init; } = "";

    public string? InfName { get; init; }

    public bool CanInstall => false;

    public bool CanRollback => false;
}
