namespace Valnetec.Core.Models;

/// <summary>
/// Аудит физического сетевого адаптера (Ethernet/Wi-Fi).
/// </summary>
public sealed record PhysicalAdapterAudit
{
    /// <summary>Локальное имя сетевого подключения.</summary>
    public string Name { get; init; } = "";

    /// <summary>Описание драйвера сетевой карты.</summary>
    public string Description { get; init; } = "";

    /// <summary>Тип сетевого адаптера.</summary>
    public string AdapterType { get; init; } = "Ethernet";

    /// <summary>Линейная скорость передачи данных в Мбит/с.</summary>
    public double LinkSpeedMbps { get; init; }

    /// <summary>Признак поддержки гигабитной или более высокой скорости.</summary>
    public bool IsGigabitOrFaster => LinkSpeedMbps >= 1000;

    /// <summary>Является ли адаптер узким горлышком (скорость ≤ 100 Мбит/с).</summary>
    public bool IsBottleneck100M { get; init; }

    /// <summary>MAC-адрес адаптера.</summary>
    public string MacAddress { get; init; } = "";

    /// <summary>IPv4-адрес сетевого адаптера.</summary>
    public string IpAddress { get; init; } = "";

    /// <summary>IPv4-адрес основного шлюза адаптера.</summary>
    public string Gateway { get; init; } = "";

    /// <summary>Статус физического соединения адаптера.</summary>
    public string Status { get; init; } = "Активен";
}
