/*
 * Immutable records for storage hardware. StorageDeviceInfo holds one drive's identity, bus, size,
 * health and usage counters, and its temperature telemetry. SmartStatusObservation holds one
 * failure-prediction result. Numeric readings are nullable, so a missing value stays distinct from
 * zero.
 */
namespace Valnetec.Core.Models;

public sealed record StorageDeviceInfo
{
    public string DeviceId { get; init; } = "";
    /// <summary>
    /// Name, BusType and MediaType default to a Russian "not determined" label rather than an empty
    /// string, so an unset value still displays as text.
    /// </summary>
    public string Name { get; init; } = "Не определено";
    public string Model { get; init; } = "";
    public string BusType { get; init; } = "Не определено";
    public string MediaType { get; init; } = "Не определено";
    public long? SizeBytes { get; init; }
    public string FirmwareVersion { get; init; } = "";
    public string OperationalStatus { get; init; } = "";
    public string HealthStatus { get; init; } = "";
    public string Source { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string InterfaceType { get; init; } = "";
    public string TransferMode { get; init; } = "";
    public string DriveLetter { get; init; } = "";
    public string Standard { get; init; } = "";
    public string Capabilities { get; init; } = "";
    public double? TemperatureCelsius { get; init; }
    public int? HealthPercent { get; init; }
    public string HealthLabel { get; init; } = "";
    public long? TotalHostReadBytes { get; init; }
    public long? TotalHostWriteBytes { get; init; }
    public long? PowerCycleCount { get; init; }
    public long? PowerOnHours { get; init; }
    public int? RotationRateRpm { get; init; }
    /// <summary>
    /// Volumes ("C:") this device backs. A temperature is attached only to a device with exactly
    /// one, so an empty list also means "not mapped".
    /// </summary>
    public IReadOnlyList<string> ActiveVolumes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Where TemperatureCelsius came from: the sensor's read mode, its min/max, name, id and time.
    /// </summary>
    public string TemperatureTelemetryMode { get; init; } = "";
    public double? TemperatureMinimumCelsius { get; init; }
    public double? TemperatureMaximumCelsius { get; init; }
    public string TemperatureSourceName { get; init; } = "";
    public string TemperatureSourceIdentifier { get; init; } = "";
    public DateTimeOffset? TemperatureSampledAt { get; init; }
}

public sealed record SmartStatusObservation
{
    public string InstanceName { get; init; } = "";
    public bool PredictFailure { get; init; }
    /// <summary>
    /// Nullable, so an observation with no reason code is kept apart from a reported code of zero.
    /// </summary>
    public uint? ReasonCode { get; init; }
    /// <summary>
    /// Defaults to the WMI failure-prediction class name, which is the value kept when no other
    /// source is set.
    /// </summary>
    public string Source { get; init; } = "MSStorageDriver_FailurePredictStatus";
}
