using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Неизменяемый зафиксированный снимок состояния системы со всеми коллекторами.
/// </summary>
public sealed record SystemSnapshot
{
    /// <summary>
    /// Дату временной присвоения снимка.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Имена операционной системы (например, "Windows").
    /// </summary>
    public string OperatingSystem { get; init; } = "Не определено";

    /// <summary>
    /// Архитектура операционной системы (например, "X64" или "Arm64").
    /// </summary>
    public string OsArchitecture { get; init; } = "";

    /// <summary>
    /// Номер сборки Windows (0 если неизвестно).
    /// </summary>
    public int WindowsBuild { get; init; }

    /// <summary>
    /// Наименование процессора.
    /// </summary>
    public string CpuName { get; init; } = "Не определено";

    /// <summary>
    /// Число логических процессоров (потоков исполнения).
    /// </summary>
    public int LogicalProcessorCount { get; init; }

    /// <summary>
    /// Число физических ядер, если OS это позволяет.
    /// </summary>
    public int? CpuCoreCount { get; init; }

    /// <summary>
    /// Максимальная частота процессора в MHz.
    /// </summary>
    public uint? CpuMaxClockMhz { get; init; }

    /// <summary>
    /// Процент загрузки процессора (null, если не измерен).
    /// </summary>
    public double? CpuUsagePercent { get; init; }

    /// <summary>
    /// Длительность измерения CPU в секундах.
    /// </summary>
    public double CpuSampleDurationSeconds { get; init; }

    /// <summary>
    /// Объём физической памяти в байтах.
    /// </summary>
    public ulong TotalMemoryBytes { get; init; }

    /// <summary>
    /// Свободная память в байтах.
    /// </summary>
    public ulong AvailableMemoryBytes { get; init; }

    /// <summary>
    /// Лимит системных коммитов в байтах.
    /// </summary>
    public ulong? CommitLimitBytes { get; init; }

    /// <summary>
    /// Доступный объём коммитов в байтах.
    /// </summary>
    public ulong? CommitAvailableBytes { get; init; }

    /// <summary>
    /// Процент использования памяти (вычисляется из TotalMemoryBytes и AvailableMemoryBytes).
    /// </summary>
    public double MemoryUsagePercent => TotalMemoryBytes <= 0 ? 0 :
        100.0 * (TotalMemoryBytes - AvailableMemoryBytes) / TotalMemoryBytes;

    /// <summary>
    /// Температура процессора в градусах Цельсия, если доступна (null если недоступно).
    /// </summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>
    /// Показания датчиков системы.
    /// </summary>
    public IReadOnlyList<SensorReading> Sensors { get; init; } =
        Array.Empty<SensorReading>();

    /// <summary>
    /// Информация о видеокартах.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = Array.Empty<GpuInfo>();

    /// <summary>
    /// Информация о логических дисках с метриками ёмкости.
    /// </summary>
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();

    /// <summary>
    /// Информация о физических накопителях.
    /// </summary>
    public IReadOnlyList<StorageDeviceInfo> StorageDevices { get; init; } =
        Array.Empty<StorageDeviceInfo>();

    /// <summary>
    /// Телеметрия SMART.
    /// </summary>
    public IReadOnlyList<SmartStatusObservation> SmartStatusObservations { get; init; } =
        Array.Empty<SmartStatusObservation>();

    /// <summary>
    /// Категории безопасной очистки (только информация, без удаления).
    /// </summary>
    public IReadOnlyList<SafeCleanupCategory> SafeCleanupCategories { get; init; } =
        Array.Empty<SafeCleanupCategory>();

    /// <summary>
    /// Информация о сетевых адаптерах.
    /// </summary>
    public IReadOnlyList<NetworkAdapterInfo> NetworkAdapters { get; init; } =
        Array.Empty<NetworkAdapterInfo>();

    /// <summary>
    /// Состояние поддержки коллекторов.
    /// </summary>
    public IReadOnlyList<CollectorStatus> Capabilities { get; init; } =
        Array.Empty<CollectorStatus>();

    /// <summary>
    /// Аптайм системы.
    /// </summary>
    public TimeSpan Uptime { get; init; }

    /// <summary>
    /// Флаг ограниченного режима поддержки.
    /// </summary>
    public bool IsLimitedSupport { get; init; }
}
