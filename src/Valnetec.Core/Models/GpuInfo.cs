namespace Valnetec.Core.Models;

/// <summary>
/// Видеоадаптер. Null in a measurement means it was not read, not zero.
/// </summary>
public sealed record GpuInfo
{
    public string Name { get; init; } = "Не определено";
    public string? DriverVersion { get; init; }
    public double? UsagePercent { get; init; }
    public double? TemperatureCelsius { get; init; }
    /// <summary>
    /// Where the values came from, e.g. "Win32_VideoController" or the sensor library.
    /// </summary>
    public string Source { get; init; } = "";
}
