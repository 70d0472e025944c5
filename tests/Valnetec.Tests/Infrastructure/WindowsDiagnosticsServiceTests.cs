using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

public sealed class WindowsDiagnosticsServiceTests
{
    private static readonly DateTimeOffset SampledAt = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static SensorReading Temperature(string hardwareId, string hardwareName, double value, string hardwareType = "Storage") =>
        new(hardwareId, hardwareName, hardwareType, hardwareId + "/temperature/0", "Temperature", "Temperature", value, "°C", "LibreHardwareMonitor")
        {
            TelemetryMode = "Разовое чтение",
            MinimumValue = value - 1,
            MaximumValue = value + 2,
            Timestamp = SampledAt
        };

    private static StorageDeviceInfo Device(string model, params string[] volumes) =>
        new() { DeviceId = @"\\.\PHYSICALDRIVE0", Name = model, Model = model, ActiveVolumes = volumes };

    [Fact]
    public void EachDeviceGetsTheTemperatureOfItsOnlyMatchingSensor()
    {
        var nvme = Device("Samsung SSD 980 PRO 1TB", "C:");
        var hdd = Device("WDC WD20EZAZ-00GGJB0", "D:");
        var sensors = new[]
        {
            Temperature("/amdcpu/0", "AMD Ryzen 7 5800X", 63, "Cpu"),
            Temperature("/nvme/0", "Samsung SSD 980 PRO 1TB", 41),
            Temperature("/hdd/1", "WDC WD20EZAZ-00GGJB0", 34)
        };

        var result = WindowsDiagnosticsService.EnrichStorageDevices([nvme, hdd], sensors);

        Assert.Equal(41, result[0].TemperatureCelsius);
        Assert.Equal(40, result[0].TemperatureMinimumCelsius);
        Assert.Equal(43, result[0].TemperatureMaximumCelsius);
        Assert.Equal("Temperature", result[0].TemperatureSourceName);
        Assert.Equal("/nvme/0", result[0].TemperatureSourceIdentifier);
        Assert.Equal("Разовое чтение", result[0].TemperatureTelemetryMode);
        Assert.Equal(SampledAt, result[0].TemperatureSampledAt);
        Assert.Equal(34, result[1].TemperatureCelsius);
        Assert.Equal("/hdd/1", result[1].TemperatureSourceIdentifier);
    }

    [Fact]
    public void AmbiguousPairingLeavesTheDeviceWithoutTemperature()
    {
        // Two drives of the same model: both sensors match each device.
        var twin = Device("KINGSTON SA400S37480G", "E:");
        var twinSensors = new[] { Temperature("/ssd/2", "KINGSTON SA400S37480G", 30), Temperature("/ssd/3", "KINGSTON SA400S37480G", 45) };
        Assert.Same(twin, Assert.Single(WindowsDiagnosticsService.EnrichStorageDevices([twin], twinSensors)));

        // One drive backing two volumes is not paired even with a single matching sensor.
        var split = Device("Samsung SSD 870 EVO 500GB", "C:", "D:");
        var splitSensors = new[] { Temperature("/ssd/0", "Samsung SSD 870 EVO 500GB", 38) };
        var result = Assert.Single(WindowsDiagnosticsService.EnrichStorageDevices([split], splitSensors));
        Assert.Same(split, result);
        Assert.Null(result.TemperatureCelsius);
    }

    [Fact]
    public void SensorMatchesByModelThenNameIgnoringCaseButNeverByBlankText()
    {
        var sensor = Temperature("/nvme/0", "Samsung SSD 980 PRO 1TB", 41);

        Assert.True(WindowsDiagnosticsService.MatchesDevice(new StorageDeviceInfo { Model = "samsung ssd 980 pro", Name = "Диск 0" }, sensor));
        Assert.True(WindowsDiagnosticsService.MatchesDevice(new StorageDeviceInfo { Model = "", Name = "SSD 980 PRO" }, sensor));
        Assert.False(WindowsDiagnosticsService.MatchesDevice(new StorageDeviceInfo { Model = "WDC WD20EZAZ", Name = "WDC WD20EZAZ" }, sensor));
        Assert.False(WindowsDiagnosticsService.MatchesDevice(new StorageDeviceInfo { Model = " ", Name = "" }, sensor));
    }
}
