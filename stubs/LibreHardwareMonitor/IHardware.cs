// Stand-in for LibreHardwareMonitor's hardware interface, type enum and identifier
// (LibreHardwareMonitorLib package, not served here): only the members WindowsDiagnosticsService
// calls.
namespace LibreHardwareMonitor.Hardware;

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }

    /// <summary>Reads the current sensor values.</summary>
    void Update();
}

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

/// <summary>Path-like id such as "/nvme/0" or "/nvme/0/temperature/0".</summary>
public sealed class Identifier
{
    private readonly string _path;

    public Identifier(params string[] parts) => _path = "/" + string.Join("/", parts);

    public override string ToString() => _path;
}
