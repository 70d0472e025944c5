// Stand-in for LibreHardwareMonitor's sensor interface and sensor type enum
// (LibreHardwareMonitorLib package, not served here): only the members WindowsDiagnosticsService
// calls.
namespace LibreHardwareMonitor.Hardware;

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    Identifier Identifier { get; }

    /// <summary>Null when the last update read no value.</summary>
    float? Value { get; }

    /// <summary>Lowest and highest values seen since the computer was opened.</summary>
    float? Min { get; }
    float? Max { get; }
}

public enum SensorType
{
    Load,
    Temperature
}
