// Stand-in for LibreHardwareMonitor's Computer (LibreHardwareMonitorLib package, not served here):
// only the members WindowsDiagnosticsService calls. It loads no driver and reads no device, so
// Hardware stays empty after Open and the caller reports the sensors as unavailable.
namespace LibreHardwareMonitor.Hardware;

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    /// <summary>Hardware found by Open for the enabled groups; always empty here.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>Would detect the enabled hardware groups; there is nothing to detect here.</summary>
    public void Open() { }

    public void Close() => Hardware.Clear();
}
