/*
 * Immutable record for one device driver. Only DeviceId is non-nullable. Other facts may be null,
 * and several of them start as empty strings.
 */
namespace Valnetec.Core.Models;

public sealed record DriverEntry
{
    public string DeviceId { get; init; } = "";
    public string? InfName { get; init; }
    public string? ProviderName { get; init; }
    public string? DeviceName { get; init; } = "";
    public string? Manufacturer { get; init; } = "";
    public string? DriverVersion { get; init; } = "";
    public DateTimeOffset? DriverDate { get; init; }
    public string? DeviceClass { get; init; } = "";
    /// <summary>
    /// Status starts as fixed text, not null, so it always has a value to show.
    /// </summary>
    public string Status { get; init; } = "Не проверено";
    public int? ProblemCode { get; init; }
    public bool? IsSigned { get; init; }
}
