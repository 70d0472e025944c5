namespace Valnetec.Core.Models;

/// <summary>
/// Context two passports must share before their numbers may be compared. Fingerprints are empty
/// when unknown; the optional dimensions stay null until a caller declares them, and a value on
/// only one side makes the comparison ask for verification.
/// </summary>
public sealed record PerformancePassportContext
{
    public string DeviceFingerprint { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
    public int? WindowsBuild { get; init; }
    public string? TargetId { get; init; }
    public string? WorkloadId { get; init; }
    public string? MeasurementProtocolId { get; init; }
    public int MeasurementSampleCount { get; init; }
    public MeasurementReliability MeasurementReliability { get; init; }
    public string? DisplayConfiguration { get; init; }
    public string? PowerMode { get; init; }
    public string DriverSetFingerprint { get; init; } = "";
    public string? NetworkProfileFingerprint { get; init; }
    public string ConfigurationFingerprint { get; init; } = "";
}
