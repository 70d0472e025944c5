namespace Valnetec.Core.Models;

public sealed record SensorReading(
    string HardwareId,
    string HardwareName,
    string HardwareType,
    string SensorId,
    string Name,
    string Kind,
    double Value,
    string Unit,
    string Source)
{
    /// <summary>
    /// How Value was obtained, e.g. a single read when the snapshot was taken; empty when not
    /// stated.
    /// </summary>
    public string TelemetryMode { get; init; } = "";
    /// <summary>
    /// Lowest and highest values the sensor library saw since it was opened; null when not given.
    /// </summary>
    public double? MinimumValue { get; init; }
    public double? MaximumValue { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
}

public sealed record HardwareTelemetryAccess
{
    public bool IsElevated { get; init; }

    public bool IsPawnIoInstalled { get; init; }

    public bool IsPawnIoLoaded { get; init; }

    public string? PawnIoVersion { get; init; }

    public bool PrivilegedSensorGroupsEnabled { get; init; }

    public string Detail { get; init; } = "Доступ к аппаратным датчикам не определён.";
}

public sealed record HardwareTelemetrySnapshot
{
    /// <summary>
    /// Defaults to the UTC time at which the record is constructed, unless an initializer supplies
    /// a value.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    public double? CpuTemperatureCelsius { get; init; }

    public HardwareTelemetryAccess Access { get; init; } = new();

    /// <summary>
    /// These collections default to empty arrays instead of null, so a snapshot built without them
    /// can still be enumerated.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();

    public IReadOnlyList<SensorReading> Sensors { get; init; } = Array.Empty<SensorReading>();

    public IReadOnlyList<CollectorStatus> Capabilities { get; init; } = Array.Empty<CollectorStatus>();
}
