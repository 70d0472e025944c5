namespace Valnetec.Core.Models;

/// <summary>
/// Результат разрешения и измерения задержки для конкретного DNS-сервера
/// в сравнительном бенчмарке DNS.
/// </summary>
/// <param name="ProviderName">Название публичного DNS-провайдера.</param>
/// <param name="ServerIp">IP-адрес DNS-сервера (для System Default это IP из активного адаптера).</param>
/// <param name="LatencyMs">
/// Задержка разрешения в миллисекундах; <c>null</c> означает, что исследование домена завершилось таймаутом или ошибкой.
/// </param>
/// <param name="Succeeded">Успешно ли отработал запрос.</param>
public sealed record DnsBenchmarkEntry(
    string ProviderName,
    string ServerIp,
    double? LatencyMs,
    bool Succeeded);
